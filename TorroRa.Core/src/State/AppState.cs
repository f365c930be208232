/*
 * Gathers the app's saved state in one mutable object: pairing credentials, settings, cached plan,
 * pending and chunked uploads, history and receive progress.
 */
using TorroRa.Core.Net;
using TorroRa.Core.Transfers;

namespace TorroRa.Core.State;

public sealed class AppState
{
    public DeviceCredentials? Credentials { get; set; }
    public Settings Settings { get; set; } = Settings.Default();
    public AccountPlanCache? AccountPlan { get; set; }
    /// <summary>
    /// Recomputed on each read from Settings and the current AccountPlan, which may be null.
    /// </summary>
    public long EffectiveMaxBytes => Settings.EffectiveMaxBytes(AccountPlan);
    public List<QueuedUpload> PendingUploads { get; set; } = [];
    public List<ChunkedUploadSessionRecord> ChunkedUploads { get; set; } = [];
    public List<SentRecord> History { get; set; } = [];
    public List<string> ReceivedItemIds { get; set; } = [];
    public string? LastReceivedCursor { get; set; }
}
