/*
 * Defines the contracts for activation input: the activation kind with an optional share operation
 * or toast argument, and a share source that yields files, text or a web link and reports its
 * progress, and the adapter that reads such a share from the platform.
 */
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;

namespace TorroRa.App;

internal interface IActivationArguments
{
    ActivationKind Kind { get; }
    IShareOperationAdapter? ShareOperation { get; }
    string? ToastArgument { get; }
}

internal interface IShareOperationAdapter
{
    Task<IReadOnlyList<IShareStorageFile>> GetStorageFilesAsync(CancellationToken cancellationToken);
    Task<string?> GetTextAsync(CancellationToken cancellationToken);
    Task<Uri?> GetWebLinkAsync(CancellationToken cancellationToken);
    void ReportStarted();
    void ReportDataRetrieved();
    void ReportCompleted();
    void ReportError(string message);
}

/// <summary>Hands a share from the Share menu (a platform ShareOperation) to the share pipeline.</summary>
internal sealed class WindowsShareOperationAdapter(ShareOperation operation) : IShareOperationAdapter
{
    public async Task<IReadOnlyList<IShareStorageFile>> GetStorageFilesAsync(CancellationToken cancellationToken) =>
        operation.Data.Contains(StandardDataFormats.StorageItems)
            ? (await operation.Data.GetStorageItemsAsync()).OfType<StorageFile>().Select(file => (IShareStorageFile)new StorageFileAdapter(file)).ToList()
            : [];

    public async Task<string?> GetTextAsync(CancellationToken cancellationToken) =>
        operation.Data.Contains(StandardDataFormats.Text) ? await operation.Data.GetTextAsync() : null;

    public async Task<Uri?> GetWebLinkAsync(CancellationToken cancellationToken) =>
        operation.Data.Contains(StandardDataFormats.WebLink) ? await operation.Data.GetWebLinkAsync() : null;

    public void ReportStarted() => operation.ReportStarted();
    public void ReportDataRetrieved() => operation.ReportDataRetrieved();
    public void ReportCompleted() => operation.ReportCompleted();
    public void ReportError(string message) => operation.ReportError(message);

    /// <summary>Copies at most one byte past the limit, so the caller's size check sees an oversized file.</summary>
    private sealed class StorageFileAdapter(StorageFile file) : IShareStorageFile
    {
        public string Name => file.Name;

        public async Task<long> GetSizeAsync(CancellationToken cancellationToken)
        {
            using var stream = await file.OpenStreamForReadAsync();
            return stream.Length;
        }

        public async Task CopyToAsync(string destinationPath, long maximumBytes, CancellationToken cancellationToken)
        {
            using var source = await file.OpenStreamForReadAsync();
            using var target = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write);
            var buffer = new byte[81920];
            for (var left = maximumBytes + 1; left > 0;)
            {
                var read = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, left), cancellationToken);
                if (read == 0) break;
                await target.WriteAsync(buffer, 0, read, cancellationToken);
                left -= read;
            }
        }
    }
}
