namespace TorroRa.Core.Transfers;

/// <summary>
/// Sender-side progress for a chunked object transfer.
/// </summary>
/// <param name="Filename">Original object filename.</param>
/// <param name="Percent">Percentage complete, capped at 100.</param>
/// <param name="SentBytes">Bytes sent so far.</param>
/// <param name="TotalBytes">Total bytes expected.</param>
public sealed record ChunkedTransferProgress(
    string Filename,
    int Percent,
    long SentBytes,
    long TotalBytes)
{
    /// <summary>
    /// Human-readable progress message.
    /// </summary>
    public string Message => $"Sending {Filename}, {Percent}%";
}

/// <summary>
/// Receiver-side progress for a chunked object transfer.
/// </summary>
/// <param name="Filename">Original object filename.</param>
/// <param name="Percent">Percentage complete, capped at 100.</param>
/// <param name="ReceivedBytes">Bytes received so far.</param>
/// <param name="TotalBytes">Total bytes expected.</param>
public sealed record ChunkedDownloadProgress(
    string Filename,
    int Percent,
    long ReceivedBytes,
    long TotalBytes)
{
    /// <summary>
    /// Human-readable progress message.
    /// </summary>
    public string Message => $"Receiving {Filename}, {Percent}%";
}

/// <summary>
/// A sent object, possibly chunked.
/// </summary>
public sealed record SentTransfer(
    string ItemId,
    string Type,
    string Filename,
    long SizeBytes,
    bool Chunked,
    string? Text = null,
    byte[]? PreviewJpeg = null,
    string? SourcePath = null,
    byte[]? ImageBytes = null);

/// <summary>
/// A received file on disk and its size.
/// </summary>
public sealed record ReceivedFile(string Path, long SizeBytes);
