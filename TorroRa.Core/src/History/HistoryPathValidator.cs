/*
 * Decides whether a path read from the history store may be used. TryCheckPath works on strings
 * alone: it canonicalises the path and rejects blank input, anything resolving outside the root,
 * and a colon past the drive prefix. TryResolve then probes the disk for existence and walks each
 * component below the root looking for reparse points. Every refusal carries a
 * HistoryPathRejection reason, and exceptions from path APIs or probes become Invalid instead of
 * propagating. The default probes are File.Exists and File.GetAttributes.
 */
using System.Diagnostics.CodeAnalysis;

namespace TorroRa.Core.History;

/// <summary>Why <see cref="HistoryPathValidator"/> rejected a stored path.</summary>
public enum HistoryPathRejection
{
    None,
    Empty,
    Invalid,

    /// <summary>The path resolves outside the containment root.</summary>
    OutsideRoot,

    /// <summary>The file does not exist.</summary>
    Missing,

    /// <summary>The path contains a symlink, reparse point or junction.</summary>
    ReparsePoint,

    /// <summary>The path names an alternate data stream rather than a plain file.</summary>
    NotPlainFile,
}

/// <summary>
/// Proves that a path read back from the history database still means a file in the containment root
/// before the app opens it or Explorer selects it: no escape via <c>..</c> or an absolute path, no
/// symlink, junction or alternate data stream.
/// </summary>
public static class HistoryPathValidator
{
    /// <summary>
    /// Returns the canonical path when <paramref name="storedPath"/> resolves to an existing
    /// file inside <paramref name="containmentRoot"/>.
    /// </summary>
    public static bool TryResolve(
        string? storedPath,
        string? containmentRoot,
        [NotNullWhen(true)] out string? resolved)
    {
        // The real filesystem probes are bound here; the other overloads take them as parameters.
        return TryResolve(storedPath, containmentRoot, File.Exists, File.GetAttributes, out resolved);
    }

    /// <summary>Test seam: file existence and attribute probes are injected so tests never touch disk.</summary>
    public static bool TryResolve(
        string? storedPath,
        string? containmentRoot,
        Func<string, bool> fileExists,
        Func<string, FileAttributes> getAttributes,
        [NotNullWhen(true)] out string? resolved)
    {
        // Same checks as the full overload, with the rejection reason discarded.
        return TryResolve(storedPath, containmentRoot, fileExists, getAttributes, out resolved, out _);
    }

    /// <summary>As <see cref="TryResolve(string?,string?,out string?)"/>, reporting why a path was rejected.</summary>
    public static bool TryResolve(
        string? storedPath,
        string? containmentRoot,
        Func<string, bool> fileExists,
        Func<string, FileAttributes> getAttributes,
        [NotNullWhen(true)] out string? resolved,
        out HistoryPathRejection rejection)
    {
        ArgumentNullException.ThrowIfNull(fileExists);
        ArgumentNullException.ThrowIfNull(getAttributes);

        resolved = null;
        // Form and containment are settled before any probe runs, so a path that fails them is
        // never touched on disk.
        if (!TryCheckPath(storedPath, containmentRoot, out var candidate, out var root, out var relative, out rejection))
        {
            return false;
        }

        try
        {
            // Existence is checked first, so a file that is not there reports Missing before any
            // component's attributes are read.
            if (!fileExists(candidate))
            {
                rejection = HistoryPathRejection.Missing;
                return false;
            }
            // The walk passes the root and relative path from TryCheckPath, so only components
            // below the root are inspected.
            if (HasReparsePoint(root, relative, getAttributes))
            {
                rejection = HistoryPathRejection.ReparsePoint;
                return false;
            }
        }
        catch
        {
            // A probe that throws, for example when a component's attributes cannot be read, ends
            // as Invalid.
            rejection = HistoryPathRejection.Invalid;
            return false;
        }

        resolved = candidate;
        rejection = HistoryPathRejection.None;
        return true;
    }

    /// <summary>
    /// Containment and form only; no disk access, so it cannot follow a link. A null or blank root
    /// checks the path against its own directory.
    /// </summary>
    public static bool TryCheckPath(
        string? storedPath,
        string? containmentRoot,
        [NotNullWhen(true)] out string? fullPath,
        out HistoryPathRejection rejection)
    {
        // Discards the root and relative path that only TryResolve's reparse walk needs.
        return TryCheckPath(storedPath, containmentRoot, out fullPath, out _, out _, out rejection);
    }

    /// <summary>
    /// Shared form+containment check. On success <paramref name="candidate"/> is the canonical path,
    /// <paramref name="root"/> the canonical containment root (or the file's own directory when no root
    /// was given), and <paramref name="relative"/> the path relative to that root.
    /// </summary>
    private static bool TryCheckPath(
        string? storedPath,
        string? containmentRoot,
        [NotNullWhen(true)] out string? candidate,
        [NotNullWhen(true)] out string? root,
        [NotNullWhen(true)] out string? relative,
        out HistoryPathRejection rejection)
    {
        candidate = null;
        root = null;
        relative = null;
        // Preset so the blank-path return below reports Empty without another assignment.
        rejection = HistoryPathRejection.Empty;
        if (string.IsNullOrWhiteSpace(storedPath))
        {
            return false;
        }

        try
        {
            var canonicalRoot = string.IsNullOrWhiteSpace(containmentRoot)
                ? null
                : Path.GetFullPath(containmentRoot);

            // An absolute path on another volume is outside any root by definition; rejecting it here
            // keeps that distinct from an unresolvable path.
            if (canonicalRoot is not null
                && Path.IsPathRooted(storedPath)
                && !string.Equals(Path.GetPathRoot(storedPath), Path.GetPathRoot(canonicalRoot), StringComparison.OrdinalIgnoreCase))
            {
                rejection = HistoryPathRejection.OutsideRoot;
                return false;
            }

            // GetFullPath collapses ".." lexically and resolves a relative input against the
            // current directory, so "C:\Recv\..\x" becomes "C:\x" before the relative check.
            var full = Path.GetFullPath(storedPath);
            // With no root given, the file's own directory serves as the root, so the relative
            // path is normally just the file name.
            var rootForChecks = canonicalRoot ?? Path.GetFullPath(Path.GetDirectoryName(full) ?? full);
            // Root "C:\Recv" with "C:\Recv\a\b.txt" gives "a\b.txt"; with "C:\Other\x" it gives
            // "..\Other\x", which the check below rejects.
            var rel = Path.GetRelativePath(rootForChecks, full);
            // A rooted result means no relative path could be formed, and a leading ".." segment
            // with either separator means the path climbs above the root.
            if (Path.IsPathRooted(rel)
                || rel.Equals("..", StringComparison.Ordinal)
                || rel.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                || rel.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
            {
                rejection = HistoryPathRejection.OutsideRoot;
                return false;
            }

            // A colon past character 1 is an NTFS alternate data stream. Reject it before any
            // filesystem probe: not even a bare directory's attributes may be read through one.
            if (full.IndexOf(':', 2) >= 0)
            {
                rejection = HistoryPathRejection.NotPlainFile;
                return false;
            }

            candidate = full;
            root = rootForChecks;
            relative = rel;
            rejection = HistoryPathRejection.None;
            return true;
        }
        catch
        {
            // GetFullPath and the other path calls can throw on malformed input; that becomes
            // Invalid, not an exception.
            rejection = HistoryPathRejection.Invalid;
            return false;
        }
    }

    /// <summary>
    /// True when any path component from <paramref name="root"/> down to the file is a reparse point
    /// (symlink, junction or mount point).
    /// </summary>
    public static bool HasReparsePoint(string root, string relative, Func<string, FileAttributes> getAttributes)
    {
        ArgumentNullException.ThrowIfNull(getAttributes);

        // The root itself is not checked; for relative "a\b.txt" the probes are root\a, then
        // root\a\b.txt, and the walk stops at the first reparse point.
        var cursor = root;
        foreach (var segment in relative.Split(
                     [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            cursor = Path.Combine(cursor, segment);
            if ((getAttributes(cursor) & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }
        }
        return false;
    }
}
