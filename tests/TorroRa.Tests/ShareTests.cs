/*
 * Checks the share target path: a shared file is wrapped in a platform share operation, and
 * ShareActivationBroker is expected to stage it and hand a request to the processing callback, or
 * to refuse a file over its byte limit without calling that callback.
 */
extern alias app;
using app::TorroRa.App;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.ShareTarget;
using Windows.Storage;
using Xunit;

namespace TorroRa.Tests;

public class ShareTests : IDisposable
{
    private readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_temp, recursive: true);

    /// <summary>
    /// Builds a share whose data package holds a single storage item for the given path.
    /// </summary>
    private static WindowsShareOperationAdapter Share(string path) =>
        new(new ShareOperation(new DataPackageView(new Dictionary<string, object>
        {
            [StandardDataFormats.StorageItems] = new List<IStorageItem> { new StorageFile(path) },
        })));

    [Fact]
    public async Task A_shared_file_is_staged_and_handed_on_and_one_over_the_limit_is_refused()
    {
        var small = Path.Combine(_temp, "small.txt");
        var big = Path.Combine(_temp, "big.bin");
        File.WriteAllText(small, "shared");
        File.WriteAllBytes(big, new byte[1024 * 1024 + 10]);
        // The limit is 1 MiB; the big file is 10 bytes over it. The callback records the request
        // and reports success.
        var broker = new ShareActivationBroker(Path.Combine(_temp, "staging"), 1024 * 1024);
        SingleInstanceActivationRequest? handed = null;
        Task<bool> Process(SingleInstanceActivationRequest request, CancellationToken _) { handed = request; return Task.FromResult(true); }

        Assert.True(await broker.HandleAsync(Share(small), Process, CancellationToken.None));
        // The single handed path must read back the original contents.
        Assert.Equal("shared", File.ReadAllText(Assert.Single(handed!.FilePaths)));
        handed = null;
        Assert.False(await broker.HandleAsync(Share(big), Process, CancellationToken.None));
        Assert.Null(handed);
    }
}
