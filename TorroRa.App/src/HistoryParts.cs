/*
 * The history window's look (colours and fonts), its thumbnail images, and the window that shows
 * one history text in full with a button to copy it back.
 */
using TorroRa.Core.History;
using TorroRa.Core.Model;

namespace TorroRa.App;

internal static class HistoryTheme
{
    public static readonly Color Paper = Color.FromArgb(0xFB, 0xF8, 0xF3);
    public static readonly Color PaperDeep = Color.FromArgb(0xF1, 0xEB, 0xE1);
    public static readonly Color Ink = Color.FromArgb(0x22, 0x1F, 0x1B);
    public static readonly Color InkSoft = Color.FromArgb(0x6E, 0x66, 0x5C);

    public static Font BodyFont() => new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 9.75f);

    public static Font TitleFont() => new(SystemFonts.MessageBoxFont?.FontFamily ?? FontFamily.GenericSansSerif, 14f, FontStyle.Bold);
}

internal static class HistoryThumbnailImages
{
    /// <summary>The stored JPEG as a bitmap, or null when there is none or it does not decode.</summary>
    public static Bitmap? TryDecode(byte[]? jpeg)
    {
        if (jpeg is not { Length: > 0 }) return null;
        try
        {
            using var image = Image.FromStream(new MemoryStream(jpeg));
            return new Bitmap(image);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A 48x48 tile with the kind's initial, for rows without a thumbnail.</summary>
    public static Bitmap KindIcon(ItemType kind)
    {
        var bitmap = new Bitmap(48, 48);
        using var graphics = Graphics.FromImage(bitmap);
        using var tile = new SolidBrush(HistoryTheme.PaperDeep);
        using var ink = new SolidBrush(HistoryTheme.InkSoft);
        using var font = new Font(FontFamily.GenericSansSerif, 20f, FontStyle.Bold, GraphicsUnit.Pixel);
        graphics.FillRectangle(tile, 0, 0, 48, 48);
        var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString(kind.ToString().Substring(0, 1), font, ink, new RectangleF(0, 0, 48, 48), format);
        return bitmap;
    }
}

internal sealed class TextDropForm : Form
{
    private readonly TextBox _text;

    public TextDropForm(string text, Func<HistoryCopyPlan, bool> copyToClipboard, Icon? icon)
    {
        Text = "TorroRa text";
        if (icon is not null) Icon = icon;
        Size = new Size(520, 380);
        BackColor = HistoryTheme.Paper;
        _text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = HistoryTheme.BodyFont() };
        var copy = new Button { Text = "Copy", Dock = DockStyle.Bottom, Height = 32 };
        copy.Click += (_, _) => copyToClipboard(new HistoryCopyPlan(HistoryCopyKind.Text, Text: _text.Text));
        Controls.Add(_text);
        Controls.Add(copy);
        SetText(text);
    }

    public void SetText(string text) => _text.Text = text;
}
