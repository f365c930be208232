namespace TorroRa.Core.Capture;

/// <summary>
/// OS file-type thumbnail.
/// </summary>
public interface IFileThumbnailProvider
{
    /// <summary>Returns a JPEG thumbnail of the file.</summary>
    Task<byte[]> GetThumbnailAsync(string sourcePath, int maxLongEdge, int jpegQuality, CancellationToken ct);
}
