namespace TorroRa.Core.Capture;

/// <summary>Result of observing a candidate source change in Double Copy mode.</summary>
public enum DoubleCopyDecision
{
    /// <summary>First source change; session armed.</summary>
    Awaiting,
    /// <summary>Same source, same burst - ignore.</summary>
    BurstMerged,
    /// <summary>Completed double-copy.</summary>
    Completed,
}
