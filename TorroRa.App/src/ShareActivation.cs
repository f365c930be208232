/*
 * Takes one platform share and turns it into a request for the running instance. The work is
 * bounded by a deadline at most thirty minutes away, and the caller's token is linked to it.
 * Declared file counts and sizes are checked first. A web link, or else text, is picked. Files are
 * then copied into a fresh subfolder under the staging root, and the paths, text and folder are
 * passed to the process callback. Every failure is reported to the share operation and to an
 * optional feedback callback. Until the handoff, the subfolder is passed to
 * ShareStagingDirectory.TryDeleteOwned. The records below define the relayed request and its
 * content-free failure feedback, and a helper filters startup arguments down to file paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TorroRa.Core.Capture;
using TorroRa.Core.State;
namespace TorroRa.App
{
    /// <summary>
    /// Copies the content of a platform share into a staging directory and
    /// hands it to the running instance for sending.
    /// </summary>
    internal sealed class ShareActivationBroker
    {
        /// <summary>
        /// Detail text for the feedback outcome raised when the effective token cancels, whether
        /// from the caller or from the deadline.
        /// </summary>
        internal const string CanceledFailureDetail = "Sending was canceled. Please try again.";

        private readonly string _stagingRoot;
        private readonly long _maximumItemBytes;
        /// <summary>
        /// Optional and only invoked through TryReportFeedback, so an exception it throws is logged
        /// instead of escaping.
        /// </summary>
        private readonly Action<CaptureOutcome>? _feedback;

        public ShareActivationBroker(
            string stagingRoot,
            long configuredMaximumItemBytes,
            Action<CaptureOutcome>? feedback = null)
        {
            // A null root falls back to the default, and the absolute form is what new subfolders
            // and TryDeleteOwned are given.
            _stagingRoot = Path.GetFullPath(stagingRoot ?? ShareStagingDirectory.DefaultRoot);
            // The clamped limit applies to the UTF-8 byte count of the text and to each file
            // separately; totals have their own fixed cap.
            _maximumItemBytes = Settings.ClampMaxBytes(configuredMaximumItemBytes);
            _feedback = feedback;
        }

        /// <summary>
        /// Returns true only when process accepts the request. Rejections, refusals, cancellation
        /// and other errors all end in false, after reporting, instead of throwing.
        /// </summary>
        public async Task<bool> HandleAsync(
            IShareOperationAdapter operation,
            Func<SingleInstanceActivationRequest, CancellationToken, Task<bool>> process,
            CancellationToken cancellationToken,
            DateTimeOffset? requestedProcessingDeadlineUtc = null)
        {
            ArgumentNullException.ThrowIfNull(operation);
            ArgumentNullException.ThrowIfNull(process);
            var now = DateTimeOffset.UtcNow;
            // With no requested deadline the limit is now plus thirty minutes. A past deadline is
            // kept as is, and CreateLinked then cancels at once.
            var processingDeadlineUtc = ShareActivationDeadline.Clamp(
                requestedProcessingDeadlineUtc ?? now.Add(ShareActivationDeadline.MaximumLifetime),
                now);
            // The token cancels when either the caller's token or the deadline fires, and the
            // using disposes the source when the method exits.
            using var deadlineCts = ShareActivationDeadline.CreateLinked(
                cancellationToken,
                processingDeadlineUtc,
                now);
            var effectiveCancellation = deadlineCts.Token;
            string? stagingDirectory = null;
            // Once set, the staging folder and its files belong to the receiver, so the catch
            // blocks skip cleanup, even if process throws.
            var handedOff = false;
            try
            {
                operation.ReportStarted();
                effectiveCancellation.ThrowIfCancellationRequested();
                // Old staging folders left by earlier shares are scavenged before a new one is
                // created.
                ShareStagingDirectory.ScavengeStale(
                    _stagingRoot,
                    ShareActivationLimits.StaleStagingAge,
                    DateTimeOffset.UtcNow);

                var files = await operation.GetStorageFilesAsync(effectiveCancellation).ConfigureAwait(false);
                // Sizes are checked from declared values before anything is copied, so an
                // oversized share costs no disk writes.
                await ValidateDeclaredFilesAsync(files, effectiveCancellation).ConfigureAwait(false);

                // A web link wins over plain text, and whitespace-only text is treated as none.
                var uri = await operation.GetWebLinkAsync(effectiveCancellation).ConfigureAwait(false);
                var text = uri?.AbsoluteUri;
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = await operation.GetTextAsync(effectiveCancellation).ConfigureAwait(false);
                }
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = null;
                }
                // Bytes are counted, not characters. With a 1000-byte limit, 400 copies of "é"
                // make 800 bytes and pass, while 600 copies make 1200 bytes and are rejected.
                if (text is not null && Encoding.UTF8.GetByteCount(text) > _maximumItemBytes)
                {
                    throw new ShareRejectionException(
                        new CaptureOutcome(CaptureOutcomeKind.Oversize, null, Encoding.UTF8.GetByteCount(text)),
                        "The shared text is larger than your current TorroRa limit.");
                }

                string[] paths;
                if (files.Count == 0)
                {
                    paths = Array.Empty<string>();
                }
                else
                {
                    Directory.CreateDirectory(_stagingRoot);
                    // Each share gets its own subfolder under the root, named by a GUID in
                    // 32-hex-digit form.
                    stagingDirectory = Path.Combine(_stagingRoot, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(stagingDirectory);
                    paths = await MaterializeFilesAsync(files, stagingDirectory, effectiveCancellation).ConfigureAwait(false);
                }
                // An empty share lands in the general catch and is reported with the generic read
                // error.
                if (paths.Length == 0 && text is null)
                {
                    throw new InvalidDataException("The share did not contain supported content.");
                }

                operation.ReportDataRetrieved();
                var request = SingleInstanceActivationRequest.ForShare(
                    paths,
                    text,
                    stagingDirectory,
                    processingDeadlineUtc);
                handedOff = true;
                var accepted = await process(request, effectiveCancellation).ConfigureAwait(false);
                // A refusal reports an error but sends no feedback outcome, and the staging folder
                // is left to the receiver.
                if (!accepted)
                {
                    operation.ReportError("TorroRa could not send the shared content. Please try again.");
                    return false;
                }
                operation.ReportCompleted();
                FileLog.Write($"share activation completed files={paths.Length} text={text is not null}");
                return true;
            }
            catch (OperationCanceledException) when (effectiveCancellation.IsCancellationRequested)
            {
                TryReportError(operation, "TorroRa sharing was canceled. Please try again.");
                TryReportFeedback(new CaptureOutcome(
                    CaptureOutcomeKind.Failed,
                    null,
                    0,
                    CanceledFailureDetail));
                if (!handedOff)
                {
                    ShareStagingDirectory.TryDeleteOwned(_stagingRoot, stagingDirectory);
                }
                return false;
            }
            catch (ShareRejectionException rejection)
            {
                // The rejection carries its own outcome, usually Oversize with the
                // offending size, and its message becomes the share error.
                TryReportFeedback(rejection.Outcome);
                TryReportError(operation, rejection.Message);
                if (!handedOff)
                {
                    ShareStagingDirectory.TryDeleteOwned(_stagingRoot, stagingDirectory);
                }
                return false;
            }
            catch (Exception ex)
            {
                FileLog.Write($"share activation failed: {ex}");
                TryReportError(operation, "TorroRa could not read the shared content. Please try again.");
                if (!handedOff)
                {
                    TryReportFeedback(new CaptureOutcome(
                        CaptureOutcomeKind.Failed,
                        null,
                        0,
                        "TorroRa could not send this item. Please try again."));
                }
                if (!handedOff)
                {
                    ShareStagingDirectory.TryDeleteOwned(_stagingRoot, stagingDirectory);
                }
                return false;
            }
        }

        /// <summary>
        /// Allows up to 100 files. Each declared size must be non-negative and within the item
        /// limit, and the running total must stay within 2,000,000,000 bytes. For example, three
        /// 800,000,000-byte files pass individually, but the third brings the total to
        /// 2,400,000,000 and is rejected. Overflow in the checked sum throws and takes the general
        /// failure path.
        /// </summary>
        private async Task ValidateDeclaredFilesAsync(
            IReadOnlyList<IShareStorageFile> files,
            CancellationToken cancellationToken)
        {
            if (files.Count > ShareActivationLimits.MaximumFileCount)
            {
                throw new InvalidDataException("Too many files were shared at once.");
            }
            var total = 0L;
            foreach (var file in files)
            {
                var size = await file.GetSizeAsync(cancellationToken).ConfigureAwait(false);
                if (size < 0)
                {
                    throw new InvalidDataException("The shared file has an invalid size.");
                }
                if (size > _maximumItemBytes)
                {
                    throw new ShareRejectionException(
                        new CaptureOutcome(CaptureOutcomeKind.Oversize, null, size),
                        "A shared file is larger than your current TorroRa limit.");
                }
                total = checked(total + size);
                if (total > ShareActivationLimits.MaximumTotalStagedBytes)
                {
                    throw new InvalidDataException("The shared files exceed TorroRa's staging limit.");
                }
            }
        }

        /// <summary>
        /// Declared sizes are not trusted for the copy. Each copy gets a limit, and the written
        /// file is then measured and rechecked. Paths keep the share's file order.
        /// </summary>
        private async Task<string[]> MaterializeFilesAsync(
            IReadOnlyList<IShareStorageFile> files,
            string stagingDirectory,
            CancellationToken cancellationToken)
        {
            var paths = new string[files.Count];
            var actualTotal = 0L;
            for (var index = 0; index < files.Count; index++)
            {
                // The span holds this share's earlier destinations, so names already chosen count
                // as taken alongside files on disk.
                var destinationPath = UniqueDestination(stagingDirectory, files[index].Name, paths.AsSpan(0, index));
                // If 1,900,000,000 bytes are already copied and the item limit is 500,000,000, the
                // copy limit is 100,000,000.
                var remainingTotal = ShareActivationLimits.MaximumTotalStagedBytes - actualTotal;
                var copyLimit = Math.Min(_maximumItemBytes, remainingTotal);
                if (copyLimit < 0)
                {
                    throw new InvalidDataException("The shared files exceed TorroRa's staging limit.");
                }
                await files[index].CopyToAsync(destinationPath, copyLimit, cancellationToken).ConfigureAwait(false);
                // The file's length on disk is what counts against both the item limit and the
                // total.
                var size = new FileInfo(destinationPath).Length;
                actualTotal = checked(actualTotal + size);
                if (size > _maximumItemBytes || actualTotal > ShareActivationLimits.MaximumTotalStagedBytes)
                {
                    throw new ShareRejectionException(
                        new CaptureOutcome(CaptureOutcomeKind.Oversize, null, size),
                        "A shared file is larger than your current TorroRa limit.");
                }
                paths[index] = destinationPath;
            }
            return paths;
        }

        /// <summary>
        /// Reporting failures are only logged, so a catch block in HandleAsync still reaches its
        /// cleanup and return.
        /// </summary>
        private static void TryReportError(IShareOperationAdapter operation, string message)
        {
            try
            {
                operation.ReportError(message);
            }
            catch (Exception ex)
            {
                FileLog.Write("share activation error reporting failed: " + ex.Message);
            }
        }

        private void TryReportFeedback(CaptureOutcome outcome)
        {
            try
            {
                _feedback?.Invoke(outcome);
            }
            catch (Exception ex)
            {
                FileLog.Write("share activation feedback failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only the last path segment of the proposed name is used. A blank name becomes
        /// "shared-file", and invalid file name characters become '_'. On a clash a numbered suffix
        /// starting at 2 goes before the extension, so "report.pdf" becomes "report (2).pdf", then
        /// "report (3).pdf".
        /// </summary>
        private static string UniqueDestination(
            string directory,
            string proposedName,
            ReadOnlySpan<string> existingPaths)
        {
            var name = Path.GetFileName(proposedName);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = "shared-file";
            }
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            var extension = Path.GetExtension(name);
            var stem = Path.GetFileNameWithoutExtension(name);
            var candidate = Path.Combine(directory, name);
            for (var suffix = 2; Contains(existingPaths, candidate) || File.Exists(candidate); suffix++)
            {
                candidate = Path.Combine(directory, $"{stem} ({suffix}){extension}");
            }
            return candidate;
        }

        /// <summary>
        /// Compares ordinally and ignores case, in line with how Windows treats file names.
        /// </summary>
        private static bool Contains(ReadOnlySpan<string> paths, string candidate)
        {
            foreach (var path in paths)
            {
                if (string.Equals(path, candidate, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Marks a user-facing limit rejection, so HandleAsync can send its outcome as feedback
        /// apart from generic failures.
        /// </summary>
        private sealed class ShareRejectionException : Exception
        {
            public ShareRejectionException(CaptureOutcome outcome, string message)
                : base(message)
            {
                Outcome = outcome;
            }

            public CaptureOutcome Outcome { get; }
        }
    }

    /// <summary>Activation request relayed to the running instance.</summary>
    internal sealed record SingleInstanceActivationRequest(
        string[] FilePaths,
        string? Text = null,
        string? CleanupDirectory = null,
        bool AwaitProcessing = false,
        DateTimeOffset? ProcessingDeadlineUtc = null,
        SingleInstanceActivationFeedback? Feedback = null)
    {
        /// <summary>
        /// A feedback-only request counts as having content even with no files or text.
        /// </summary>
        public bool HasContent => FilePaths is { Length: > 0 } || !string.IsNullOrWhiteSpace(Text) || Feedback is not null;

        /// <summary>Creates a share handoff that awaits processing until the given deadline.</summary>
        public static SingleInstanceActivationRequest ForShare(
            string[] filePaths,
            string? text,
            string? cleanupDirectory,
            DateTimeOffset processingDeadlineUtc)
            => new(
                filePaths,
                text,
                cleanupDirectory,
                AwaitProcessing: true,
                ProcessingDeadlineUtc: processingDeadlineUtc.ToUniversalTime());

        /// <summary>Carries one failure outcome as user feedback without any content.</summary>
        public static SingleInstanceActivationRequest ForFeedback(CaptureOutcome outcome)
        {
            // Only failure kinds are accepted, because FromOutcome throws for any other kind.
            ArgumentNullException.ThrowIfNull(outcome);
            return new(
                Array.Empty<string>(),
                Feedback: SingleInstanceActivationFeedback.FromOutcome(outcome));
        }
    }

    /// <summary>Failure feedback that carries no item content.</summary>
    internal sealed record SingleInstanceActivationFeedback(
        CaptureOutcomeKind Kind,
        long SizeBytes,
        string? Detail)
    {
        private const int MaximumDetailLength = 1024;

        /// <summary>
        /// FromOutcome always yields valid values. A feedback record built another way may still
        /// break these bounds.
        /// </summary>
        public bool IsValid =>
            Kind is CaptureOutcomeKind.Failed or CaptureOutcomeKind.Oversize &&
            SizeBytes >= 0 &&
            (Detail?.Length ?? 0) <= MaximumDetailLength;

        /// <summary>
        /// The outcome is rebuilt with no item, since feedback carries no content.
        /// </summary>
        public CaptureOutcome ToOutcome() => new(Kind, null, SizeBytes, Detail);

        public static SingleInstanceActivationFeedback FromOutcome(CaptureOutcome outcome)
        {
            if (outcome.Kind is not (CaptureOutcomeKind.Failed or CaptureOutcomeKind.Oversize))
            {
                throw new ArgumentOutOfRangeException(
                    nameof(outcome),
                    outcome.Kind,
                    "Only failure feedback can cross the activation relay.");
            }
            var detail = outcome.Detail;
            if (detail?.Length > MaximumDetailLength)
            {
                // Longer details are cut, so a 1500-character detail keeps its first 1024
                // characters.
                detail = detail[..MaximumDetailLength];
            }
            // Negative sizes are raised to zero, matching the SizeBytes check in IsValid.
            return new(
                outcome.Kind,
                Math.Max(0, outcome.SizeBytes),
                detail);
        }
    }

    /// <summary>
    /// Linked cancellation source and bounded deadline helpers.
    /// </summary>
    internal static class ShareActivationDeadline
    {
        public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Only caps the upper end. With now at 12:00, a 13:00 request becomes 12:30 and an 11:00
        /// request stays 11:00.
        /// </summary>
        public static DateTimeOffset Clamp(DateTimeOffset requestedDeadline, DateTimeOffset now)
        {
            var maximum = now.Add(MaximumLifetime);
            return requestedDeadline > maximum ? maximum : requestedDeadline;
        }

        public static CancellationTokenSource CreateLinked(
            CancellationToken upstream,
            DateTimeOffset? deadlineUtc,
            DateTimeOffset now)
        {
            // The caller owns the returned source and must dispose it.
            var source = CancellationTokenSource.CreateLinkedTokenSource(upstream);
            // Without a deadline, only the upstream token can cancel.
            if (deadlineUtc is not { } requested)
            {
                return source;
            }
            // With now at 12:00 and a 12:10 deadline, cancellation is scheduled ten minutes out. A
            // deadline at or before now cancels immediately.
            var remaining = Clamp(requested, now) - now;
            if (remaining <= TimeSpan.Zero)
            {
                source.Cancel();
            }
            else
            {
                source.CancelAfter(remaining);
            }
            return source;
        }
    }

    /// <summary>Startup argument normalization.</summary>
    internal static class StartupFileArguments
    {
        /// <summary>Returns unique absolute file paths, excluding switches and toast callbacks.</summary>
        public static IReadOnlyList<string> Normalize(IEnumerable<string> arguments)
        {
            ArgumentNullException.ThrowIfNull(arguments);
            var paths = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blank arguments, switches (leading '-' after trimming) and toast callback strings
            // are skipped.
            foreach (var argument in arguments)
            {
                if (string.IsNullOrWhiteSpace(argument) ||
                    argument.TrimStart().StartsWith('-') ||
                    CommunityToolkitToastPresenter.IsToastArguments(argument))
                {
                    continue;
                }
                string path;
                try
                {
                    // Relative paths resolve against the current directory, and paths that cannot
                    // be resolved are skipped. Files are not checked for existence.
                    path = Path.GetFullPath(argument);
                }
                catch
                {
                    continue;
                }
                // Duplicates are found ignoring case, and the first spelling and order are kept.
                if (seen.Add(path))
                {
                    paths.Add(path);
                }
            }
            return paths;
        }
    }
}
