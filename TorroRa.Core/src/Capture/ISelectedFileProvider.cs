namespace TorroRa.Core.Capture;

/// <summary>Metadata and in-memory read boundary for a selected file.</summary>
public interface ISelectedFileProvider
{
    /// <summary>
    /// Synchronous metadata read.
    /// </summary>
    SelectedFileMetadata GetMetadata(string path);

    /// <summary>In-memory read of the file.</summary>
    Task<byte[]> ReadAllBytesAsync(string path, CancellationToken ct);
}
