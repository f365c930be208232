/*
 * Declares the image codec the capture pipeline calls: one full encode, and a re-encode to a JPEG
 * thumbnail bounded by long edge and quality.
 */
namespace TorroRa.Core.Capture;

/// <summary>
/// Image codec. The capture pipeline depends only on this interface.
/// </summary>
public interface IImageEncoder
{
    EncodedImage Encode(byte[] rawImageBytes);

    /// <summary>Re-encode for a bounded JPEG thumbnail.</summary>
    byte[] EncodeThumbnail(byte[] rawImageBytes, int maxLongEdge, int jpegQuality);
}
