/*
 * Makes one snapshot read per call and keeps no state of its own. The non-empty branch assumes
 * Item is set whenever IsEmpty is false. The ! only silences the nullable warning and checks
 * nothing.
 */
using System.Windows.Forms;
using TorroRa.Core.Capture;
using TorroRa.Core.Hotkeys;

namespace TorroRa.App;

/// <summary>Reads the clipboard as it currently stands, handing the self-written
/// content suppressor's clear to the snapshot read. An empty snapshot becomes the
/// empty content.</summary>
public sealed class CurrentClipboardReader(OneShotContentSuppressor selfWrittenSuppressor)
    : ICurrentClipboardReader
{
    public CurrentClipboardContent ReadCurrent()
    {
        var snapshot = ClipboardReader.ReadSnapshot(selfWrittenSuppressor.Clear);
        return snapshot.IsEmpty
            ? CurrentClipboardContent.Empty
            : new CurrentClipboardContent(snapshot.Item!, snapshot.FilePaths);
    }
}
