/*
 * Shows toasts and tracks them by a random tag, and turns a later click into opening one file from
 * the drop folder. Submit and WasDelivered both pick the notification manager by the
 * registration's identity mode, so the history lookup reads the same store the toast was shown
 * through. A click can arrive through the toolkit callback, through a launch argument, or through
 * command-line pieces that FindStartupClick rejoins. Every route ends in the longest Activate
 * overload. That overload resolves the path with TryResolveReceivedFile, starts the shell and logs
 * the outcome. The shorter overloads each fill in one real file-system or shell dependency. The
 * only shared state is the static once-only registration flag and its lock.
 */
using System.IO;
using System.Linq;
using Windows.UI.Notifications;
using CommunityToolkit.WinUI.Notifications;
using TorroRa.Core.Capture;
using TorroRa.Core.History;
using TorroRa.Core.Notifications;

namespace TorroRa.App;

/// <summary>Submits system toasts, checks whether they reached the platform's
/// notification history, and turns a toast click into opening the received file
/// it names.</summary>
public sealed class CommunityToolkitToastPresenter : IToastPlatformAdapter
{
    /// <summary>
    /// Source labels that Activate writes into each log line as source=... and that ToastClick
    /// carries, telling where a click came from.
    /// </summary>
    internal const string ManifestSource = "manifest";
    internal const string ToolkitSource = "toolkit";
    internal const string LaunchSource = "launch";
    internal const string CommandLineSource = "commandline";

    /// <summary>
    /// Matched with an ordinal comparison after leading whitespace is trimmed, so "
    /// action=view-file" counts and "Action=view-file" does not.
    /// </summary>
    private const string ToastArgumentsPrefix = "action=";
    /// <summary>
    /// Caps a rejoin window at 64 pieces, counting the toast argument itself.
    /// </summary>
    private const int MaxRejoinPieces = 64;
    private const string NotificationGroup = "TorroRa";
    /// <summary>
    /// Five history reads with four 50 ms sleeps between them, so an undelivered toast costs about
    /// 200 ms before WasDelivered returns false.
    /// </summary>
    private const int HistoryAttempts = 5;

    private static readonly TimeSpan HistoryRetryDelay = TimeSpan.FromMilliseconds(50);
    private static readonly object PackagedActivationHandlerGate = new();

    /// <summary>
    /// Read and written only under PackagedActivationHandlerGate.
    /// </summary>
    private static bool _packagedActivationHandlerRegistered;

    private readonly ToastRegistrationResult _registration;
    private readonly CommunityToolkitToastContentFactory _contentFactory;

    public CommunityToolkitToastPresenter(ToastRegistrationResult registration)
    {
        _registration = registration;
        _contentFactory = new CommunityToolkitToastContentFactory(AppContext.BaseDirectory, FileLog.Write);
    }

    /// <summary>
    /// Throws before anything is shown if registration is unavailable or the platform setting is
    /// anything but Enabled. Otherwise it returns the tag that WasDelivered looks up.
    /// </summary>
    public string Submit(NotificationContent content)
    {
        if (!_registration.IsAvailable)
        {
            throw new InvalidOperationException(_registration.FailureReason ?? "toast registration unavailable");
        }

        // The registration's identity mode decides which factory builds the notifier.
        var notifier = _registration.IdentityMode == ToastIdentityMode.Packaged
            ? ToastNotificationManager.CreateToastNotifier()
            : DesktopNotificationManagerCompat.CreateToastNotifier();

        if (notifier.Setting != NotificationSetting.Enabled)
        {
            throw new InvalidOperationException($"toast platform setting is {notifier.Setting}");
        }

        // A "N" Guid is 32 hex digits with no dashes, so the tag is its first 16 hex characters.
        var id = Guid.NewGuid().ToString("N")[..16];
        var toast = new ToastNotification(_contentFactory.Build(content).GetXml())
        {
            Tag = id,
            Group = NotificationGroup,
        };
        // Show gives no acknowledgement, so delivery has to be confirmed separately through
        // WasDelivered with the returned tag.
        notifier.Show(toast);
        return id;
    }

    /// <summary>Whether the toast named <paramref name="notificationId"/> is in the
    /// platform's notification history, read through the same factory that showed
    /// it. The history write can land late, so the read retries briefly.</summary>
    public bool WasDelivered(string notificationId)
    {
        for (var attempt = 0; attempt < HistoryAttempts; attempt++)
        {
            bool found;
            if (_registration.IdentityMode == ToastIdentityMode.Packaged)
            {
                // A match needs both the tag and the TorroRa group.
                found = ToastNotificationManager.History.GetHistory().Any(notification =>
                    notification.Tag == notificationId && notification.Group == NotificationGroup);
            }
            else
            {
                found = DesktopNotificationManagerCompat.History.GetHistory().Any(notification =>
                    notification.Tag == notificationId && notification.Group == NotificationGroup);
            }

            if (found)
            {
                return true;
            }

            // There is no sleep after the last attempt, so a miss returns at once.
            if (attempt + 1 < HistoryAttempts)
            {
                Thread.Sleep(HistoryRetryDelay);
            }
        }

        return false;
    }

    /// <summary>Raised after every activation attempt, whether it opened a file or
    /// not.</summary>
    internal static event Action? ActivationHandled;

    /// <summary>Opens the received file a toast click names, using the drop folder,
    /// the shell and the file log.</summary>
    internal static void Activate(string arguments, string source)
    {
        // The production wiring uses the configured downloads folder, a shell launch and the file
        // log.
        Activate(arguments, source, AppConfig.DownloadsDirectory, OpenWithShell, FileLog.Write);
    }

    internal static bool Activate(
        string arguments,
        string source,
        string dropDirectory,
        Func<string, bool> launch,
        Action<string> log)
    {
        // Each shorter overload supplies the real File method for one dependency and passes
        // everything else through unchanged.
        return Activate(arguments, source, dropDirectory, File.GetAttributes, launch, log);
    }

    internal static bool Activate(
        string arguments,
        string source,
        string dropDirectory,
        Func<string, FileAttributes> getAttributes,
        Func<string, bool> launch,
        Action<string> log)
    {
        return Activate(arguments, source, dropDirectory, File.Exists, getAttributes, launch, log);
    }

    /// <summary>Resolves the file the click names, launches it and logs the
    /// outcome. File-system checks, the launch and the log are handed in.</summary>
    internal static bool Activate(
        string arguments,
        string source,
        string dropDirectory,
        Func<string, bool> fileExists,
        Func<string, FileAttributes> getAttributes,
        Func<string, bool> launch,
        Action<string> log)
    {
        // These checks sit outside the try, so a null delegate throws to the caller and
        // ActivationHandled is not raised.
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(getAttributes);
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentNullException.ThrowIfNull(log);

        // Declared outside the try so the catch can name the file when the failure happened during
        // the launch rather than during resolution.
        string? name = null;
        try
        {
            if (!TryResolveReceivedFile(arguments, dropDirectory, fileExists, getAttributes, out var path, out var declined))
            {
                log($"notify: toast declined source={source} reason={Describe(declined)}");
                return false;
            }

            name = Path.GetFileName(path);
            // A false from launch means the file resolved but could not be opened. It is logged
            // apart from a decline.
            if (!launch(path))
            {
                log($"notify: toast open failed source={source} file={name}");
                return false;
            }

            log($"notify: toast opened source={source} file={name}");
            return true;
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, never its message.
            var named = name is null ? string.Empty : $" file={name}";
            log($"notify: toast activation failed source={source}{named} error={ex.GetType().Name}");
            return false;
        }
        finally
        {
            // Runs on every outcome once the null checks pass, including thrown exceptions and
            // declines.
            ActivationHandled?.Invoke();
        }
    }

    /// <summary>The readable reason a click was declined, for the log.</summary>
    internal static string Describe(ToastDeclineReason reason)
    {
        // Values with no case of their own, such as BadArguments and None, read as "bad
        // arguments".
        return reason switch
        {
            ToastDeclineReason.NoArguments => "no arguments",
            ToastDeclineReason.NotViewAction => "not a view action",
            ToastDeclineReason.OutsideDropFolder => "outside the drop folder",
            ToastDeclineReason.NotPlainFile => "not a plain file",
            ToastDeclineReason.FileMissing => "file missing",
            ToastDeclineReason.LinkOnPath => "link on the path",
            _ => "bad arguments",
        };
    }

    /// <summary>
    /// Returns true whenever Process.Start does not throw. A throw reaches Activate's catch and is
    /// logged as an activation failure.
    /// </summary>
    private static bool OpenWithShell(string path)
    {
        // Shell launch owns default-handler selection, including Windows' Open With dialog.
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
        };
        // The returned process handle may be null, which using tolerates. It is disposed at once,
        // so the app never waits on the opened program.
        using var _ = System.Diagnostics.Process.Start(startInfo);
        return true;
    }

    /// <summary>Subscribes the toolkit's activation callback once per process, so a
    /// toast click is not handled twice.</summary>
    internal static void RegisterPackagedActivationHandler()
    {
        RegisterPackagedActivationHandler(() =>
        {
            // Clicks from this callback are labelled with the toolkit source.
            ToastNotificationManagerCompat.OnActivated += eventArgs => Activate(eventArgs.Argument, ToolkitSource);
        });
    }

    /// <summary>The single-fire claim, on its own so it is testable.</summary>
    internal static void RegisterPackagedActivationHandler(Action subscribe)
    {
        ArgumentNullException.ThrowIfNull(subscribe);

        lock (PackagedActivationHandlerGate)
        {
            // Later calls return without subscribing again.
            if (_packagedActivationHandlerRegistered)
            {
                return;
            }

            subscribe();
            // The flag is set only after subscribe returns, so if subscribe throws, the flag stays
            // false and a later call tries again.
            _packagedActivationHandlerRegistered = true;
        }
    }

    internal static bool IsToastArguments(string argument)
    {
        // Only the prefix is checked here. Whether the action is view-file is decided later by
        // parsing.
        return argument.TrimStart().StartsWith(ToastArgumentsPrefix, StringComparison.Ordinal);
    }

    internal static ToastClick? FindStartupClick(string launchArgument, IEnumerable<string> commandLine)
    {
        return FindStartupClick(launchArgument, commandLine, AppConfig.DownloadsDirectory, File.GetAttributes);
    }

    /// <summary>The toast click the app was started with, if any: the launch
    /// argument when there is one, otherwise the first view-file toast argument on
    /// the command line.</summary>
    internal static ToastClick? FindStartupClick(
        string launchArgument,
        IEnumerable<string> commandLine,
        string dropDirectory,
        Func<string, FileAttributes> getAttributes)
    {
        return FindStartupClick(launchArgument, commandLine, dropDirectory, File.Exists, getAttributes, Directory.Exists);
    }

    /// <summary>The same search with the file-system checks handed in.</summary>
    internal static ToastClick? FindStartupClick(
        string launchArgument,
        IEnumerable<string> commandLine,
        string dropDirectory,
        Func<string, bool> fileExists,
        Func<string, FileAttributes> getAttributes,
        Func<string, bool> directoryExists)
    {
        ArgumentNullException.ThrowIfNull(commandLine);
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(getAttributes);
        ArgumentNullException.ThrowIfNull(directoryExists);

        // A non-null launch argument wins without any validation, even when it is empty. Checking
        // happens later in Activate.
        if (launchArgument is not null)
        {
            return new ToastClick(launchArgument, LaunchSource);
        }

        var args = commandLine.ToArray();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Blank pieces and pieces without the action= prefix are skipped.
            if (string.IsNullOrWhiteSpace(arg) || !IsToastArguments(arg))
            {
                continue;
            }

            var ownArgs = arg.TrimStart();
            // A toast argument for any other action does not stop the search. A later view-file
            // argument can still match.
            if (!IsViewFileClick(ownArgs))
            {
                continue;
            }

            // A path with spaces can arrive split across several command-line
            // pieces, so the pieces after the toast arguments are rejoined. Bounded,
            // so an unbalanced quote cannot swallow unrelated arguments.
            var end = Math.Min(args.Length, i + MaxRejoinPieces);
            // Example: args ["x", "action=view-file;path=C:\Drop\My", "File.txt"] with i = 1 gives
            // end = min(3, 65) = 3 and pieces ["action=view-file;path=C:\Drop\My", "File.txt"].
            var pieces = new string[1 + (end - i - 1)];
            pieces[0] = ownArgs;
            Array.Copy(args, i + 1, pieces, 1, end - i - 1);

            var composed = RejoinSplitArguments(pieces, dropDirectory, fileExists, getAttributes, directoryExists);
            // The first view-file argument always produces a click, whether or not the rejoin
            // found a file that resolves.
            return new ToastClick(composed, CommandLineSource);
        }

        return null;
    }

    /// <summary>Longest span first: the first span whose file resolves is returned.
    /// When a span names something on disk that is still declined, the search
    /// stops; otherwise all pieces are rejoined.</summary>
    private static string RejoinSplitArguments(
        string[] pieces,
        string dropDirectory,
        Func<string, bool> fileExists,
        Func<string, FileAttributes> getAttributes,
        Func<string, bool> directoryExists)
    {
        var joined = string.Join(' ', pieces);
        // Example: for pieces [A, "File.txt", "--x"], it tries "A File.txt --x", then "A
        // File.txt", then "A", and returns the first span whose file resolves.
        for (var end = pieces.Length; end > 0; end--)
        {
            var rejoined = string.Join(' ', pieces, 0, end);
            // Spans whose path is missing, unparseable or fails the drop-folder path check are
            // skipped, and a shorter span is tried.
            if (!NamesPlainPathInDropFolder(rejoined, dropDirectory, out var fullPath))
            {
                continue;
            }

            if (TryResolveReceivedFile(rejoined, dropDirectory, fileExists, getAttributes, out _, out _))
            {
                return rejoined;
            }

            // Something is on disk at this name and it was still declined; a
            // shorter span would not name a better file.
            if (NamesSomethingOnDisk(fullPath, fileExists, directoryExists))
            {
                // Breaking out returns the full join, not a shorter span.
                break;
            }
        }

        // The fallback is every piece joined. Activate will decline it if it still does not
        // resolve.
        return joined;
    }

    /// <summary>Whether the arguments carry a path that passes the drop-folder path
    /// check.</summary>
    private static bool NamesPlainPathInDropFolder(
        string arguments,
        string dropDirectory,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? fullPath)
    {
        fullPath = null;
        // A blank drop folder means no span can qualify.
        if (string.IsNullOrWhiteSpace(dropDirectory))
        {
            return false;
        }

        try
        {
            // The toolkit's parser splits key=value pairs separated by semicolons. Malformed input
            // throws and lands in the catch below.
            var parsed = CommunityToolkit.WinUI.Notifications.ToastArguments.Parse(arguments);
            if (!parsed.TryGetValue("path", out var path))
            {
                return false;
            }

            HistoryPathRejection rejection = default;
            // Only pass or fail and the full path are used here. The specific rejection is thrown
            // away.
            return HistoryPathValidator.TryCheckPath(path, dropDirectory, out fullPath, out rejection);
        }
        catch
        {
            // Unparseable arguments name no path.
            fullPath = null;
            return false;
        }
    }

    /// <summary>Whether a file or folder exists at the path; a throwing check counts
    /// as nothing there.</summary>
    private static bool NamesSomethingOnDisk(
        string fullPath,
        Func<string, bool> fileExists,
        Func<string, bool> directoryExists)
    {
        try
        {
            // A check that throws is treated as nothing on disk, so the search goes on to shorter
            // spans instead of stopping.
            return fileExists(fullPath) || directoryExists(fullPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether the arguments are a view-file action; arguments that fail to
    /// parse are not.</summary>
    private static bool IsViewFileClick(string arguments)
    {
        try
        {
            return IsViewFileAction(CommunityToolkit.WinUI.Notifications.ToastArguments.Parse(arguments));
        }
        catch
        {
            return false;
        }
    }

    private static bool IsViewFileAction(CommunityToolkit.WinUI.Notifications.ToastArguments parsed)
    {
        // An exact, case-sensitive match on the action value.
        return parsed.TryGetValue("action", out var activationAction) && activationAction == "view-file";
    }

    internal static bool TryResolveReceivedFile(
        string arguments,
        string dropDirectory,
        out string? path)
    {
        return TryResolveReceivedFile(arguments, dropDirectory, File.GetAttributes, out path);
    }

    internal static bool TryResolveReceivedFile(
        string arguments,
        string dropDirectory,
        Func<string, FileAttributes> getAttributes,
        out string? path)
    {
        return TryResolveReceivedFile(arguments, dropDirectory, getAttributes, out path, out _);
    }

    internal static bool TryResolveReceivedFile(
        string arguments,
        string dropDirectory,
        Func<string, FileAttributes> getAttributes,
        out string? path,
        out ToastDeclineReason reason)
    {
        return TryResolveReceivedFile(arguments, dropDirectory, File.Exists, getAttributes, out path, out reason);
    }

    internal static bool TryResolveReceivedFile(
        string arguments,
        string dropDirectory,
        Func<string, bool> fileExists,
        Func<string, FileAttributes> getAttributes,
        out string? path,
        out ToastDeclineReason reason)
    {
        HistoryPathRejection rejection = default;
        path = null;

        // Blank arguments and a blank drop folder are declined before the delegate null checks, so
        // null delegates throw only when both strings have content.
        if (string.IsNullOrWhiteSpace(arguments))
        {
            reason = ToastDeclineReason.NoArguments;
            return false;
        }

        // A blank drop folder is reported as OutsideDropFolder, because no path can be inside it.
        if (string.IsNullOrWhiteSpace(dropDirectory))
        {
            reason = ToastDeclineReason.OutsideDropFolder;
            return false;
        }

        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(getAttributes);

        try
        {
            var parsed = CommunityToolkit.WinUI.Notifications.ToastArguments.Parse(arguments);
            if (!IsViewFileAction(parsed))
            {
                reason = ToastDeclineReason.NotViewAction;
                return false;
            }

            // A missing or whitespace-only path value is BadArguments, not FileMissing.
            if (!parsed.TryGetValue("path", out var received) || string.IsNullOrWhiteSpace(received))
            {
                reason = ToastDeclineReason.BadArguments;
                return false;
            }

            // The path checks are left to the validator. It fills in path and rejection by ref.
            var accepted = HistoryPathValidator.TryResolve(
                received,
                dropDirectory,
                fileExists,
                getAttributes,
                out path,
                out rejection);
            // Each validator rejection maps to the decline reason of the same meaning. Any value
            // not listed becomes BadArguments.
            reason = rejection switch
            {
                HistoryPathRejection.None => ToastDeclineReason.None,
                HistoryPathRejection.OutsideRoot => ToastDeclineReason.OutsideDropFolder,
                HistoryPathRejection.NotPlainFile => ToastDeclineReason.NotPlainFile,
                HistoryPathRejection.Missing => ToastDeclineReason.FileMissing,
                HistoryPathRejection.ReparsePoint => ToastDeclineReason.LinkOnPath,
                _ => ToastDeclineReason.BadArguments,
            };
            return accepted;
        }
        catch
        {
            // Any exception, from parsing, the validator or an injected delegate, becomes a
            // BadArguments decline with a null path instead of propagating.
            path = null;
            reason = ToastDeclineReason.BadArguments;
            return false;
        }
    }
}

/// <summary>
/// Pairs the raw toast argument string with the source label that found it.
/// </summary>
internal sealed record ToastClick(string Argument, string Source);
