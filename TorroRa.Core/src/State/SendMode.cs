/*
 * Lists how clipboard changes are sent; DoubleCopy comes first, so it is the default.
 */
namespace TorroRa.Core.State;

/// <summary>How clipboard changes are sent.</summary>
public enum SendMode
{
    DoubleCopy,
    Everything,
    Off,
}
