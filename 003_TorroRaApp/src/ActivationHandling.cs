/*
 * Defines the contracts for activation input: the activation kind with an optional share operation
 * or toast argument, and a share source that yields files, text or a web link and reports its
 * progress.
 */
using Windows.ApplicationModel.Activation;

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
