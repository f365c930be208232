/*
 * Plain stand-in for WinRT toast notifications (Windows.UI.Notifications), the Windows Community
 * Toolkit's desktop toast layer (CommunityToolkit.WinUI.Notifications) and the activation kinds of
 * Windows.ApplicationModel.Activation. These need Windows; here only the members the tray app
 * calls exist. Toasts report themselves disabled and registration is refused, so the app falls
 * back to its tray balloons, as it does on a Windows without toasts. ToastArguments parses the
 * toolkit's "key=value;key=value" argument strings for real, since toast clicks are routed by them.
 * The Share menu's types (ShareOperation, DataPackageView, StorageFile) exist only as shapes: outside
 * a packaged Windows app no share activation arrives, so AppInstance reports none.
 */
using System.Xml;

namespace Windows.ApplicationModel.Activation
{
    public enum ActivationKind
    {
        Launch = 0,
        File = 3,
        ShareTarget = 5,
        ToastNotification = 1010,
    }

    public sealed class ShareTargetActivatedEventArgs(Windows.ApplicationModel.DataTransfer.ShareTarget.ShareOperation shareOperation)
    {
        public Windows.ApplicationModel.DataTransfer.ShareTarget.ShareOperation ShareOperation { get; } = shareOperation;
    }
}

namespace Windows.ApplicationModel
{
    public static class AppInstance
    {
        public static object? GetActivatedEventArgs() => null;
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public static class StandardDataFormats
    {
        public static string StorageItems => "Shell IDList Array";
        public static string Text => "Text";
        public static string WebLink => "UniformResourceLocatorW";
    }

    public sealed class DataPackageView(IReadOnlyDictionary<string, object> data)
    {
        public bool Contains(string formatId) => data.ContainsKey(formatId);
        public Task<IReadOnlyList<Windows.Storage.IStorageItem>> GetStorageItemsAsync() => Task.FromResult((IReadOnlyList<Windows.Storage.IStorageItem>)data[StandardDataFormats.StorageItems]);
        public Task<string> GetTextAsync() => Task.FromResult((string)data[StandardDataFormats.Text]);
        public Task<Uri> GetWebLinkAsync() => Task.FromResult((Uri)data[StandardDataFormats.WebLink]);
    }
}

namespace Windows.ApplicationModel.DataTransfer.ShareTarget
{
    public sealed class ShareOperation(DataPackageView data)
    {
        public DataPackageView Data { get; } = data;
        public void ReportStarted() { }
        public void ReportDataRetrieved() { }
        public void ReportCompleted() { }
        public void ReportError(string value) { }
    }
}

namespace Windows.Storage
{
    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
    }

    public sealed class StorageFile(string path) : IStorageItem
    {
        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; } = path;
        public Task<Stream> OpenStreamForReadAsync() => Task.FromResult<Stream>(File.OpenRead(Path));
    }
}

namespace Windows.UI.Notifications
{
    public enum NotificationSetting
    {
        Enabled,
        DisabledForApplication,
        DisabledForUser,
        DisabledByGroupPolicy,
        DisabledByManifest,
    }

    public sealed class ToastNotification(XmlDocument content)
    {
        public XmlDocument Content { get; } = content;
        public string Tag { get; set; } = "";
        public string Group { get; set; } = "";
    }

    public sealed class ToastNotifier
    {
        /// <summary>There is no notification platform here.</summary>
        public NotificationSetting Setting => NotificationSetting.DisabledByManifest;

        public void Show(ToastNotification notification) =>
            throw new PlatformNotSupportedException("Toast notifications need Windows.");
    }

    public sealed class ToastNotificationHistory
    {
        public IReadOnlyList<ToastNotification> GetHistory() => Array.Empty<ToastNotification>();
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new();

        public static ToastNotifier CreateToastNotifier() => new();
    }
}

namespace CommunityToolkit.WinUI.Notifications
{
    using Windows.UI.Notifications;

    public sealed class NotificationUserInput : Dictionary<string, object>;

    public abstract class NotificationActivator
    {
        public abstract void OnActivated(string arguments, NotificationUserInput userInput, string appUserModelId);
    }

    public sealed class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; init; } = "";
    }

    public static class ToastNotificationManagerCompat
    {
        public static event Action<ToastNotificationActivatedEventArgsCompat>? OnActivated;

        /// <summary>Never raised here: there are no toasts to click.</summary>
        internal static void Raise(string argument) => OnActivated?.Invoke(new() { Argument = argument });
    }

    public static class DesktopNotificationManagerCompat
    {
        public static ToastNotificationHistory History => ToastNotificationManager.History;

        public static ToastNotifier CreateToastNotifier() => new();

        public static void RegisterAumidAndComServer<T>(string appUserModelId) where T : NotificationActivator =>
            throw new PlatformNotSupportedException("Toast activation needs Windows.");

        public static void RegisterActivator<T>() where T : NotificationActivator =>
            throw new PlatformNotSupportedException("Toast activation needs Windows.");
    }

    /// <summary>Toast XML as the content factory builds it.</summary>
    public sealed class ToastContent(string xml)
    {
        public XmlDocument GetXml()
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return document;
        }
    }

    /// <summary>Semicolon-separated key=value pairs; a key alone has an empty value.</summary>
    public sealed class ToastArguments
    {
        private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

        public static ToastArguments Parse(string toastArgumentsStr)
        {
            var parsed = new ToastArguments();
            foreach (var pair in (toastArgumentsStr ?? "").Split([';'], StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                var key = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
                var value = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1));
                if (parsed._values.ContainsKey(key)) throw new ArgumentException("Duplicate key " + key);
                parsed._values[key] = value;
            }
            return parsed;
        }

        public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value!);
    }
}
