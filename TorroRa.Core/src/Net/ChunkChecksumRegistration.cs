/*
 * Holds one chunk's index, wire size and checksum.
 */
namespace TorroRa.Core.Net;

public sealed record ChunkChecksumRegistration(int ChunkIndex, long WireSize, string Checksum);
