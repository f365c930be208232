/*
 * Supplies the wording for the History window. Fixed labels are constants, and small pure helpers
 * format each list row: the direction line, the size, the title and the relative time.
 * RelativeTime takes the current time as an argument instead of reading a clock, so its output
 * depends only on its inputs. Device names and byte counts are formatted by PhoneDisplayText and
 * UserVisibleFileSize rather than here.
 */
using TorroRa.Core.Model;
using TorroRa.Core.Notifications;
using TorroRa.Core.Presentation;

namespace TorroRa.Core.History;

/// <summary>
/// The user visible words for History. Value access for CoreAutomation and tests.
/// </summary>
public static class HistoryText
{
    public const string WindowTitle = "TorroRa History";
    public const string MenuLabel = "History";
    public const string SettingsButtonLabel = "Open History";
    public const string LockedHeadline = "History is part of TorroRa Pro.";
    public const string LockedDetail = "Upgrade in the iPhone app.";
    public const string CheckingPlan = "Checking your plan";
    public const string CheckingPlanDetail = "TorroRa is asking about your plan. This list opens when it answers.";
    public const string EmptyHeadline = "No drops yet.";
    public const string EmptyDetail = "Send something from your phone to see it here.";
    public const string StoredOnThisPc = "History is kept on this PC until you clear it.";
    public const string MissingFile = "file moved or deleted";
    public const string ImageTooLarge = "image too large to keep";
    public const string FilterAll = "All";
    public const string FilterReceived = "Received";
    public const string FilterSent = "Sent";
    public const string SearchLabel = "Search by name";
    public const string ClearHistory = "Clear history";
    public const string ClearHistoryPrompt = "Clear the history list on this PC? Your files stay where they are.";
    public const string ClearHistoryTitle = "Clear history";
    public const string CloseButton = "Close";
    public const string OpenAction = "Open";
    public const string ShowInFolderAction = "Show in folder";
    public const string CopyAction = "Copy";
    public const string RemoveAction = "Remove from history";
    public const string CopyFailed = "TorroRa could not copy this drop.";
    public const string OpenFailed = "TorroRa could not open this file. It may have moved or been deleted.";
    public const string TextViewTitle = "Text drop";

    public static string DirectionLine(HistoryDirection direction, string deviceName)
    {
        // The stored device name goes through PhoneDisplayText before it is shown; how that name
        // is turned into display text is decided there.
        var display = new PhoneDisplayText(deviceName).DisplayName;
        // Every direction other than Sent reads as "Received from".
        return direction == HistoryDirection.Sent ? "Sent to " + display : "Received from " + display;
    }

    /// <summary>
    /// Formatting is left entirely to UserVisibleFileSize, so sizes in History match its wording.
    /// </summary>
    public static string Size(long bytes) => UserVisibleFileSize.Describe(bytes);

    /// <summary>
    /// The bold first line of a row. Text drops have no separate name, so the snippet
    /// stands in. Images with no name read as "Image".
    /// </summary>
    public static string Title(HistoryListItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A filename made only of whitespace counts as missing and falls through to the snippet.
        if (!string.IsNullOrWhiteSpace(item.Filename))
        {
            return item.Filename;
        }
        if (!string.IsNullOrWhiteSpace(item.TextSnippet))
        {
            return item.TextSnippet;
        }
        // Any kind other than Image, Link or Text reads as "File".
        return item.Kind switch
        {
            ItemType.Image => "Image",
            ItemType.Link => "Link",
            ItemType.Text => "Text",
            _ => "File",
        };
    }

    /// <summary>A short relative time for the list, from a stored timestamp.</summary>
    public static string RelativeTime(DateTimeOffset when, DateTimeOffset now)
    {
        var age = now - when;
        // A timestamp in the future would give a negative age, which is clamped to zero and reads
        // "just now".
        if (age < TimeSpan.Zero)
        {
            age = TimeSpan.Zero;
        }
        if (age < TimeSpan.FromMinutes(1))
        {
            return "just now";
        }
        if (age < TimeSpan.FromHours(1))
        {
            // The cast truncates: 119 seconds gives 1 and reads "1 minute ago", and 59m59s reads
            // "59 minutes ago".
            var minutes = (int)age.TotalMinutes;
            return minutes == 1 ? "1 minute ago" : minutes + " minutes ago";
        }
        if (age < TimeSpan.FromDays(1))
        {
            var hours = (int)age.TotalHours;
            // Truncation again: 23h59m reads "23 hours ago".
            return hours == 1 ? "1 hour ago" : hours + " hours ago";
        }
        if (age < TimeSpan.FromDays(7))
        {
            var days = (int)age.TotalDays;
            // Ages from 24 up to 48 hours read "yesterday", measured as elapsed time rather than
            // by calendar day. An age of 6.9 days reads "6 days ago".
            return days == 1 ? "yesterday" : days + " days ago";
        }
        // At a week or more, the date is shown in local time with the day, the abbreviated month
        // name of the current culture and a four-digit year.
        return when.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
    }
}
