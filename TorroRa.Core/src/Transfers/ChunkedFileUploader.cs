/*
 * Reads a plaintext stream chunk by chunk, seals each chunk under the item key with a per-chunk
 * nonce, and sends the chunks to the relay in batches of PresignBatchSize. A batch either has its
 * checksums registered and is PUT concurrently to pre-signed targets, or, once the relay refuses
 * presigning, is uploaded one chunk at a time through the relay. UploadAsync first runs SendAsync
 * in resume mode, where ResumeAsync adopts a saved session the relay still recognises and collects
 * the chunks it already holds; those chunks are re-read and hash-checked instead of being sealed
 * again. Each batch's nonces, checksums and plaintext hashes go to the session store before the
 * batch is sent, and landed chunks are confirmed through the store. The session is removed once
 * FinishChunkedUploadAsync returns or the source turns out to have changed.
 */
using System.Buffers;
using System.Net;
using System.Security.Cryptography;
using TorroRa.Core.Crypto;
using TorroRa.Core.Net;

namespace TorroRa.Core.Transfers;

public sealed class ChunkedFileUploader
{
    /// <summary>
    /// Upper bound on tries per chunk, shared by the pre-signed PUT loop and the proxied upload
    /// loop: with 3, a transient failure on attempt index 2 is rethrown, so there are at most two
    /// retry delays.
    /// </summary>
    public const int MaximumChunkPutAttempts = 3;

    /// Wire chunks PUT directly to object storage through pre-signed URLs, this many at a
    /// time. The relay still only ever presigns and registers them, so this is the only
    /// fan-out, and tuning it changes throughput without changing what the relay can read.
    public const int PresignBatchSize = 4;

    /// <summary>
    /// How many fresh pre-signed targets one chunk may request after the object store refuses a
    /// PUT; the third refusal ends that chunk with a 403.
    /// </summary>
    public const int MaximumPresignRefreshes = 2;

    private readonly IChunkedRelayApi _relay;
    /// <summary>
    /// Non-null only when the relay object also implements the presigned API; otherwise every batch
    /// takes the proxied path.
    /// </summary>
    private readonly IPresignedTransferApi? _presigned;
    /// <summary>
    /// Optional; without it, or without a ChunkedUploadSource, no session is remembered, so nonces
    /// are not persisted and nothing can be resumed.
    /// </summary>
    private readonly IChunkedUploadSessionStore? _sessions;
    /// <summary>
    /// Receives the zero-based attempt index that just failed, plus the token, so a cancelled wait
    /// ends the retry loop.
    /// </summary>
    private readonly Func<int, CancellationToken, Task> _retryDelay;

    // Progress is reported from whichever worker finishes a chunk, which is exactly what
    // the PUT fan-out runs, so reporting has to be thread-safe.
    private readonly object _progressGate = new();

    public ChunkedFileUploader(
        IChunkedRelayApi relay,
        Func<int, CancellationToken, Task>? retryDelay = null,
        IChunkedUploadSessionStore? sessions = null)
    {
        ArgumentNullException.ThrowIfNull(relay);
        _relay = relay;
        // Capability is detected once, by type test; the instance flag _presignUnsupported can
        // later turn it off.
        _presigned = relay as IPresignedTransferApi;
        _sessions = sessions;
        // The default waits BackoffSchedule.DelayFor(attempt) and aborts the wait when the token
        // is cancelled.
        _retryDelay = retryDelay ?? ((attempt, cancellationToken) => Task.Delay(BackoffSchedule.DelayFor(attempt), cancellationToken));
    }

    public async Task<CreateItemResponse> UploadAsync(
        Stream plaintext,
        long totalSizeBytes,
        string itemId,
        string filename,
        string? previewB64,
        byte[] itemKey,
        string deviceSecret,
        IProgress<ChunkedTransferProgress>? progress,
        CancellationToken ct,
        ChunkedUploadSource? source = null)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentException.ThrowIfNullOrWhiteSpace(filename);
        ArgumentNullException.ThrowIfNull(itemKey);

        // Remember where the file started, so if a resume fails we can start over from the
        // top rather than from wherever the first attempt got to before a resumed chunk
        // turned out to have changed. Only possible for seekable sources.
        var startPosition = plaintext.CanSeek ? plaintext.Position : 0;

        // Two passes at most: a resume that finds a changed chunk is followed by one fresh upload,
        // which starts with an empty confirmed set and a newly begun session.
        try
        {
            return await SendAsync(
                plaintext, totalSizeBytes, itemId, filename, previewB64, itemKey,
                deviceSecret, progress, source, resume: true, ct).ConfigureAwait(false);
        }
        catch (ResumedChunkChangedException) when (plaintext.CanSeek)
        {
            // Rewinds to the position recorded before the first pass, so the fresh pass reads the
            // same byte range from its start; its progress count also restarts, because completed
            // is local to SendAsync.
            plaintext.Seek(startPosition, SeekOrigin.Begin);
            return await SendAsync(
                plaintext, totalSizeBytes, itemId, filename, previewB64, itemKey,
                deviceSecret, progress, source, resume: false, ct).ConfigureAwait(false);
        }
        catch (ResumedChunkChangedException)
        {
            // A non-seekable stream has already been partly consumed, so it cannot be sent again
            // and the failure is surfaced as the public exception type.
            throw new ChunkedSourceChangedException(
                "The file changed while it was being sent. Send it again to start over.");
        }
    }

    private async Task<CreateItemResponse> SendAsync(
        Stream plaintext,
        long totalSizeBytes,
        string itemId,
        string filename,
        string? previewB64,
        byte[] itemKey,
        string deviceSecret,
        IProgress<ChunkedTransferProgress>? progress,
        ChunkedUploadSource? source,
        bool resume,
        CancellationToken ct)
    {
        var chunkCount = ChunkedTransferProtocol.GetChunkCount(totalSizeBytes);
        // Rejects sizes and chunk counts the protocol does not allow before any relay call is
        // made; the version is the chunk version also sent in the begin request.
        ChunkedTransferProtocol.ValidateChunkedManifest(totalSizeBytes, chunkCount, ChunkedTransferProtocol.Version);

        // Chunks the relay already holds, when we are resuming a session it has not lost.
        // Each one still has to be read and checked against what was recorded for it.
        // What does not happen is it being sealed and sent again, which is most of the
        // cost of a failed upload.
        var confirmed = new HashSet<int>();

        // Without resume the tuple (null, true) takes the same path as a resume that found a
        // saved session it could not use.
        var (session, resynced) = resume
            ? await ResumeAsync(source, totalSizeBytes, chunkCount, deviceSecret, confirmed, ct).ConfigureAwait(false)
            : (null, true);

        string effectiveItemId;
        string uploadSessionId;

        // A resumed session keeps the relay's item id and upload session id, so chunks already
        // stored under them stay valid.
        if (session is not null)
        {
            effectiveItemId = session.ItemId;
            uploadSessionId = session.UploadSessionId;
        }
        else
        {
            // A first upload begins under the caller's item id with its preview; after a
            // turned-down candidate or a changed chunk (resynced) it begins under a newly
            // generated item id and sends no preview.
            var sessionItemId = resynced ? Guid.NewGuid().ToString() : itemId;
            var beginRequest = new BeginChunkedUploadRequest(
                sessionItemId, "file", filename, totalSizeBytes, chunkCount,
                resynced ? null : previewB64, ChunkedTransferProtocol.Version);
            var begun = await _relay.BeginChunkedUploadAsync(beginRequest, deviceSecret, ct).ConfigureAwait(false);
            // Throws before any chunk is read if the relay's reply does not describe this exact
            // layout.
            ValidateSession(beginRequest, begun);
            effectiveItemId = beginRequest.ItemId;
            uploadSessionId = begun.UploadSessionId;
            // May return null when there is no source or no store; the upload still proceeds, it
            // just cannot be resumed later.
            session = Remember(source, beginRequest, begun);
        }

        long completed = 0;

        // Runs on whichever task finishes a chunk, including concurrent PUTs, so the running total
        // and the report happen under the lock; e.g. with a 20 MiB file, finishing a first 8 MiB
        // chunk reports 8,388,608 of 20,971,520 bytes.
        void ReportProgress(long plaintextBytes)
        {
            lock (_progressGate)
            {
                completed += plaintextBytes;
                progress?.Report(new ChunkedTransferProgress(
                    filename,
                    ChunkedTransferProtocol.PercentComplete(completed, totalSizeBytes),
                    completed,
                    totalSizeBytes));
            }
        }

        // Allocated only when a confirmed chunk has to be verified, then reused for every later
        // one.
        byte[]? verifyBuffer = null;

        try
        {
            // Seal a batch at a time, not the whole file at once: a PUT is the slowest thing
            // here, so fanning it out is what actually saturates the uplink.
            var start = 0;
            // Batches cover index ranges of at most PresignBatchSize: with 10 chunks the ranges
            // are 0-3, 4-7 and 8-9, the last clipped by Math.Min.
            while (start < chunkCount)
            {
                var end = Math.Min(start + PresignBatchSize, chunkCount);
                var batch = new List<SealedChunk>(PresignBatchSize);

                for (var index = start; index < end; index++)
                {
                    // Every chunk is read in order, including confirmed ones, because the stream
                    // has no other way to reach later chunks.
                    var plaintextLength = ChunkedTransferProtocol.GetPlaintextLength(totalSizeBytes, chunkCount, index);

                    // Membership comes only from ResumeAsync; on a fresh pass the set is empty and
                    // every chunk is sealed.
                    if (confirmed.Contains(index))
                    {
                        // The relay has this one. Still read it exactly and still check it
                        // against the hash recorded when it was sent: the source may have
                        // changed while we were off the network, and the server keeping the
                        // old bytes is not evidence they are still the bytes being offered now.
                        verifyBuffer ??= new byte[ChunkedTransferProtocol.PlaintextChunkBytes];
                        // A slice of the shared 8 MiB buffer, sized to this chunk's plaintext so a
                        // shorter final chunk hashes only its own bytes.
                        var stored = verifyBuffer.AsMemory(0, plaintextLength);
                        await ReadExactlyAsync(plaintext, stored, ct).ConfigureAwait(false);
                        // A confirmed chunk with no recorded plaintext hash also fails this check
                        // and forces the restart.
                        if (!MatchesConfirmedChunk(session, index, stored.Span))
                        {
                            // The session is dropped before throwing, so the fresh pass in
                            // UploadAsync cannot adopt it again.
                            _sessions?.Remove(effectiveItemId);
                            throw new ResumedChunkChangedException(index);
                        }

                        ReportProgress(plaintextLength);
                        continue;
                    }

                    // A new array per sealed chunk, because it is held in the batch record until
                    // its plaintext hash is taken.
                    var chunk = new byte[plaintextLength];
                    await ReadExactlyAsync(plaintext, chunk, ct).ConfigureAwait(false);

                    // A chunk being resent has to go up with the same key and the same
                    // nonce as the first time, because the session says the relay has
                    // already registered that checksum and will only allow the same bytes
                    // to go back.
                    var savedNonce = session?.NonceFor(index);
                    // A 24-byte random nonce is drawn only for chunks the session has no nonce
                    // recorded for.
                    var nonce = savedNonce ?? RandomNumberGenerator.GetBytes(ChunkedTransferProtocol.NonceBytes);
                    // Sealing is bound to the item id, chunk index, chunk count and total size as
                    // well as the nonce, so the same plaintext under a different item id gives
                    // different wire bytes and a different checksum.
                    var wire = PocketCrypto.EncryptChunk(chunk, itemKey, effectiveItemId, index, chunkCount, totalSizeBytes, nonce);
                    // This checksum is what the relay registers and what the session records, so
                    // resealing under a saved nonce has to reproduce it exactly.
                    var checksum = PresignedTransferContract.Checksum(wire);

                    // Only a chunk with a saved nonce is compared; one with a new nonce has
                    // nothing recorded to match.
                    if (savedNonce is not null && !MatchesRegisteredChunk(session, index, checksum))
                    {
                        // Never send these. The session and the relay's chunk no longer
                        // agree (the source probably changed), so continuing would only get
                        // rejected further along.
                        CryptographicOperations.ZeroMemory(wire);
                        _sessions?.Remove(effectiveItemId);
                        throw new ResumedChunkChangedException(index);
                    }

                    // The plaintext hash is taken now so a later resume can verify this chunk
                    // without resealing it.
                    batch.Add(new SealedChunk(index, wire, checksum, plaintextLength, nonce, ChunkedUploadSessionRecord.HashPlaintext(chunk)));
                }

                // A batch whose chunks were all confirmed earlier has nothing to send and skips
                // both the session save and the network.
                if (batch.Count > 0)
                {
                    // Write this batch's nonces and checksums to the session before any of
                    // them leave, so a crash partway through the fan-out never leaves the
                    // session holding nothing while the relay holds chunks sealed under a
                    // nonce nobody recorded: the next resume could not tell those chunks
                    // apart from ones it could safely keep.
                    if (session is not null && _sessions is not null)
                    {
                        // Captured into a non-null local for the callback, which records each
                        // chunk's nonce, checksum and plaintext hash.
                        var saved = session;
                        _sessions.Save(saved, () =>
                        {
                            foreach (var chunk in batch)
                            {
                                saved.RecordNonce(chunk.Index, chunk.Nonce);
                                saved.RecordChecksum(chunk.Index, chunk.Checksum);
                                saved.RecordPlaintextHash(chunk.Index, chunk.PlaintextHash);
                            }
                        });
                    }

                    // Returns only when every chunk in the batch has landed or been reported
                    // present; any chunk that finally fails ends the whole upload with its
                    // exception.
                    await SendBatchAsync(
                        effectiveItemId, batch, uploadSessionId, deviceSecret,
                        session, ReportProgress, ct).ConfigureAwait(false);
                }

                // Advances by the full batch size; on the last batch this may pass chunkCount,
                // which simply ends the loop.
                start += PresignBatchSize;
            }

            // Every chunk the manifest counts has been read, so a source with bytes left
            // over is not the file the manifest was built from.
            var trailing = new byte[1];
            // A one-byte probe after the last chunk: any byte read means the stream is longer than
            // totalSizeBytes.
            if (await plaintext.ReadAsync(trailing, ct).ConfigureAwait(false) != 0)
            {
                throw new ChunkedSourceChangedException(
                    "The file changed while it was being sent. Send it again to start over.");
            }
        }
        catch (ChunkedSourceChangedException)
        {
            // Whatever was uploaded belongs to a file that is no longer the one being
            // offered, so keeping the session would only mean the next attempt paid for
            // finding that out itself.
            _sessions?.Remove(effectiveItemId);
            // ResumedChunkChangedException is an IOException, not this type, so it passes this
            // handler; its session is removed where it is thrown.
            throw;
        }

        // Reached only after every chunk has been sent or verified and the trailing probe read
        // nothing.
        var finish = await _relay.FinishChunkedUploadAsync(effectiveItemId, uploadSessionId, deviceSecret, ct).ConfigureAwait(false);

        // Only forgotten once the relay has actually completed the item. A failure above
        // leaves the session behind on purpose, which is most of the point.
        _sessions?.Remove(effectiveItemId);
        // Any exception before this point, other than a source change, leaves the saved session
        // for a later resume.
        return finish;
    }

    /// <summary>
    /// The relay's item id for an upload about to be made, or null when there is not an
    /// interrupted upload of this file worth finding.
    /// </summary>
    public static string? ResumableItemId(
        IChunkedUploadSessionStore? sessions,
        ChunkedUploadSource? source,
        long totalSizeBytes)
    {
        // Without a store or a source description there is nothing to look a session up by.
        if (sessions is null || source is null)
        {
            return null;
        }

        // Files of 10 MiB or less (10,485,760 bytes) never report a resumable id.
        if (totalSizeBytes <= ChunkedTransferProtocol.LegacyMaxPlaintextBytes)
        {
            return null;
        }

        var chunkCount = ChunkedTransferProtocol.GetChunkCount(totalSizeBytes);
        // Same lookup key as ResumeAsync, chunk version included, so this predicts the session a
        // resume would first consider.
        var session = sessions.FindResumable(source, totalSizeBytes, chunkCount, ChunkedTransferProtocol.Version);
        return session?.ItemId;
    }

    /// <summary>
    /// Finds a saved session this upload can pick up, and for it the chunks the relay
    /// already holds.
    ///
    /// Resuming is never optimistic: the session only goes back to being ours if the relay
    /// gives its matching upload back, and only for exactly the file it is still offering.
    /// Anything else comes back as a fresh start, because a resume we could not verify is
    /// no better than not resuming at all: it would only make us read the whole file anyway.
    /// </summary>
    private async Task<(ChunkedUploadSessionRecord? Session, bool Resynced)> ResumeAsync(
        ChunkedUploadSource? source,
        long totalSizeBytes,
        int chunkCount,
        string deviceSecret,
        HashSet<int> confirmed,
        CancellationToken ct)
    {
        // At most one candidate: the store is asked for a single match for this source, size,
        // chunk count and version.
        var candidates = source is null
            ? Array.Empty<ChunkedUploadSessionRecord>()
            : _sessions?.FindResumable(source, totalSizeBytes, chunkCount, ChunkedTransferProtocol.Version) is { } found
                ? [found]
                : Array.Empty<ChunkedUploadSessionRecord>();

        foreach (var candidate in candidates)
        {
            UploadStateSnapshot state;
            try
            {
                // Asks the relay what it holds for the saved item and upload session before
                // anything saved is relied on.
                state = await _relay.GetUploadStateAsync(candidate.ItemId, candidate.UploadSessionId, deviceSecret, ct).ConfigureAwait(false);
            }
            catch (RelayException)
            {
                // 404 covers "that id is not ours" and "the upload already completed",
                // which look the same from here and need the same answer: start a new one.
                continue;
            }

            // The same file it was started from, and still of it: a session over a
            // different layout or a renamed file must not be pointed at this upload.
            if (state.ItemId != candidate.ItemId
                || state.UploadSessionId != candidate.UploadSessionId
                || state.TotalSizeBytes != candidate.TotalSizeBytes
                || state.ChunkCount != candidate.ChunkCount
                || state.ChunkPlaintextBytes != ChunkedTransferProtocol.PlaintextChunkBytes
                || state.ChunkVersion != candidate.ChunkVersion
                || state.Kind != "file"
                || state.Filename != candidate.Filename)
            {
                // Any mismatch in identity, size, layout, chunk size, version, kind or filename
                // discards the candidate and the method falls through to a fresh start.
                continue;
            }

            foreach (var chunk in state.ConfirmedChunks)
            {
                // Out of range can only mean the relay's view of this upload disagrees
                // with its own stated shape; nothing here should be trusted on that.
                if (chunk >= 0 && chunk < chunkCount)
                {
                    confirmed.Add(chunk);
                    // Marks the record in memory only; nothing is saved to the store here.
                    candidate.Confirm(chunk);
                }
            }

            // The relay's answer beats whatever we saved: the generation turns over when
            // something resets the set of chunks it holds.
            if (!string.IsNullOrEmpty(state.UploadGeneration))
            {
                candidate.UploadGeneration = state.UploadGeneration;
            }

            // Resynced is false only on this path, which is the single case where SendAsync keeps
            // the saved session.
            return (candidate, false);
        }

        // Reached with no candidate, after a relay error, or after a mismatch; only a candidate
        // that was turned down counts as resynced, since its item id is already the relay's.
        return (null, candidates.Length > 0);
    }

    private ChunkedUploadSessionRecord? Remember(
        ChunkedUploadSource? source,
        BeginChunkedUploadRequest request,
        BeginChunkedUploadResponse begun)
    {
        if (source is null || _sessions is null)
        {
            return null;
        }

        // Stores the source's path, size and modification ticks together with the upload layout,
        // the fields a later lookup for the same file matches against.
        var record = new ChunkedUploadSessionRecord
        {
            ItemId = request.ItemId,
            UploadSessionId = begun.UploadSessionId,
            UploadGeneration = begun.UploadGeneration,
            SourcePath = source.Path,
            SourceSizeBytes = source.SizeBytes,
            SourceModifiedUtcTicks = source.ModifiedUtcTicks,
            TotalSizeBytes = request.TotalSizeBytes,
            ChunkCount = request.ChunkCount,
            ChunkVersion = request.ChunkVersion,
            Filename = request.Filename,
        };

        // Saved right after the begin call, so an interruption during the first batch can already
        // be resumed.
        _sessions.Save(record);
        return record;
    }

    /// <summary>
    /// Puts one batch of sealed chunks into object storage and tells the relay which have
    /// landed.
    ///
    /// The batch's checksums go up in one call ahead of any of the PUTs, because an object
    /// the relay has not registered is not one it will let anybody fetch: registering one
    /// per PUT would just be <see cref="PresignBatchSize"/> round trips in front of work the
    /// object store can be told to do on its own.
    /// </summary>
    private async Task SendBatchAsync(
        string itemId,
        List<SealedChunk> batch,
        string? uploadSessionId,
        string deviceSecret,
        ChunkedUploadSessionRecord? session,
        Action<long> advance,
        CancellationToken ct)
    {
        // Once the flag is set, this and every later batch on this instance take the proxied path.
        if (_presigned is not null && !_presignUnsupported)
        {
            PresignedChunkBatch? presigned = null;
            try
            {
                presigned = await _presigned.PresignChunksAsync(
                    itemId,
                    batch.Select(chunk => new ChunkChecksumRegistration(chunk.Index, chunk.Wire.Length, chunk.Checksum)).ToList(),
                    uploadSessionId,
                    deviceSecret,
                    ct).ConfigureAwait(false);
            }
            catch (RelayException error) when (IsProxyOnly(error.StatusCode))
            {
                // A 404, 405, 409 or 501 from presigning is read as no presign support; presigned
                // stays null, so this same batch falls through to the proxied loop below.
                _presignUnsupported = true;
            }

            // A relay error other than those statuses is not caught here and ends the upload.
            if (presigned is not null)
            {
                // The generation turns over (and takes the landed set with it) when
                // something reset what the relay holds, so the session follows it.
                if (session is not null && _sessions is not null
                    && !string.IsNullOrEmpty(presigned.UploadGeneration)
                    && presigned.UploadGeneration != session.UploadGeneration)
                {
                    // Copied into a local so the save callback assigns the value the relay just
                    // reported.
                    var reset = presigned.UploadGeneration;
                    _sessions.Save(session, () => session.UploadGeneration = reset);
                }

                var registered = new List<SealedChunk>(batch.Count);
                foreach (var chunk in batch)
                {
                    // Chunks the relay reports as already stored skip their PUT but still count
                    // towards progress.
                    if (presigned.Confirmed.Contains(chunk.Index))
                    {
                        // Already on the object store: there is nothing to PUT.
                        Confirm(session, chunk.Index);
                        advance(chunk.PlaintextLength);
                        continue;
                    }

                    registered.Add(chunk);
                }

                // All remaining PUTs of the batch run concurrently; a chunk without a target is
                // passed null, which makes PutPresignedAsync fetch one first.
                await Task.WhenAll(registered.Select(chunk => PutPresignedAsync(
                    itemId,
                    chunk,
                    presigned.Targets.TryGetValue(chunk.Index, out var target) ? target : null,
                    uploadSessionId,
                    deviceSecret,
                    session,
                    advance,
                    ct))).ConfigureAwait(false);
                return;
            }
        }

        // The proxied path: no object storage in front of this relay, so the chunk bytes
        // go through the relay itself.
        foreach (var chunk in batch)
        {
            // Chunks are sent strictly one after another here, each with its own retries, and
            // confirmed only after its upload returns.
            await UploadChunkWithRetryAsync(itemId, chunk.Index, chunk.Wire, uploadSessionId, deviceSecret, ct).ConfigureAwait(false);
            Confirm(session, chunk.Index);
            advance(chunk.PlaintextLength);
        }
    }

    private async Task PutPresignedAsync(
        string itemId,
        SealedChunk chunk,
        PresignedChunkTarget? target,
        string? uploadSessionId,
        string deviceSecret,
        ChunkedUploadSessionRecord? session,
        Action<long> advance,
        CancellationToken ct)
    {
        var refreshes = 0;
        // The attempt index rises on every pass, a refused PUT included, so refusals and transient
        // failures share the MaximumChunkPutAttempts budget.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (target is null)
                {
                    // Also used after a refused PUT, since target is reset to null before the next
                    // pass.
                    var (done, fresh) = await RefreshTargetAsync(itemId, chunk, uploadSessionId, deviceSecret, ct).ConfigureAwait(false);
                    if (done)
                    {
                        // Somebody else (another attempt of this same chunk, or a resume
                        // that raced ours) got the bytes up first.
                        Confirm(session, chunk.Index);
                        advance(chunk.PlaintextLength);
                        return;
                    }

                    target = fresh;
                }

                // _presigned is non-null here because this method is only reached from the
                // presigned branch of SendBatchAsync.
                var result = await _presigned!.PutPresignedChunkAsync(target, chunk.Wire, ct).ConfigureAwait(false);

                // AlreadyStored counts as success, so a PUT repeated after a lost response does
                // not fail.
                if (result is PresignedPutResult.Stored or PresignedPutResult.AlreadyStored)
                {
                    Confirm(session, chunk.Index);
                    advance(chunk.PlaintextLength);
                    return;
                }

                // The object store refused (most often a pre-signed URL past its
                // lifetime), and asking again is cheaper than guessing why.
                if (refreshes++ >= MaximumPresignRefreshes)
                {
                    // A 403 is below 500, so the transient filter below does not retry it.
                    throw new RelayException(
                        (int)HttpStatusCode.Forbidden,
                        "This upload's permission to write expired. Send the file again.");
                }

                target = null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation by the caller's token is never retried; a TaskCanceledException
                // from anywhere else can still be treated as transient.
                throw;
            }
            catch (Exception error) when (IsTransient(error) && attempt + 1 < MaximumChunkPutAttempts)
            {
                // After the delay the loop retries with the same target, which may still be null
                // and trigger a refresh.
                await _retryDelay(attempt, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A target for this chunk, without PUTting it, or word that the relay already holds
    /// the chunk.
    /// </summary>
    private async Task<(bool Done, PresignedChunkTarget? Target)> RefreshTargetAsync(
        string itemId,
        SealedChunk chunk,
        string? uploadSessionId,
        string deviceSecret,
        CancellationToken ct)
    {
        // Asks only about this chunk, passing its index as the last argument.
        var state = await _presigned!.GetUploadStateAsync(itemId, uploadSessionId, deviceSecret, ct, [chunk.Index]).ConfigureAwait(false);
        if (state.ConfirmedChunks.Contains(chunk.Index))
        {
            // Done with no target: the chunk is already stored and no PUT is needed.
            return (true, null);
        }

        if (state.Targets.TryGetValue(chunk.Index, out var target))
        {
            return (false, target);
        }

        // Re-registering the same checksum asks the relay for a fresh target.
        var reissued = await _presigned.PresignChunksAsync(
            itemId,
            [new ChunkChecksumRegistration(chunk.Index, chunk.Wire.Length, chunk.Checksum)],
            uploadSessionId,
            deviceSecret,
            ct).ConfigureAwait(false);

        // Registration uses the chunk's unchanged checksum and length, so the relay is asked about
        // the same bytes it already knows.
        if (reissued.Targets.TryGetValue(chunk.Index, out var issued))
        {
            return (false, issued);
        }

        // Treated as transient: a report the caller can retry on its own is better than
        // one that just disappears.
        throw new RelayException(502, $"The relay did not issue an upload address for chunk {chunk.Index}.");
    }

    /// <summary>
    /// Records in the saved session that the relay holds this chunk.
    /// </summary>
    private void Confirm(ChunkedUploadSessionRecord? session, int index)
    {
        // Without a remembered session or a store there is nothing to record.
        if (session is null || _sessions is null)
        {
            return;
        }

        _sessions.NoteProgress(session, () => session.Confirm(index));
    }

    private async Task UploadChunkWithRetryAsync(
        string itemId,
        int index,
        byte[] wire,
        string? uploadSessionId,
        string deviceSecret,
        CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // A fresh read-only stream over the same wire bytes on each attempt, so a retry
                // always starts from byte zero.
                using var wireStream = new MemoryStream(wire, writable: false);
                await _relay.UploadItemChunkAsync(
                    itemId, index, wireStream, wire.Length, uploadSessionId, deviceSecret, ct).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error) when (IsTransient(error) && attempt + 1 < MaximumChunkPutAttempts)
            {
                // Waits for attempt 0 and then 1; a third failure is rethrown by the filter.
                await _retryDelay(attempt, ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Whether a chunk sealed again under its saved nonce has the checksum the session
    /// recorded for it when it was first registered.
    /// </summary>
    private static bool MatchesRegisteredChunk(ChunkedUploadSessionRecord? session, int index, string checksum)
    {
        var registered = session?.ChecksumFor(index);
        // A session without a checksum for this index never matches, so a saved nonce without its
        // checksum also forces a restart.
        return registered is not null && string.Equals(registered, checksum, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a chunk a previous run confirmed really is the chunk being uploaded now,
    /// judged by the plaintext hash the session recorded when it was sent.
    /// </summary>
    private static bool MatchesConfirmedChunk(ChunkedUploadSessionRecord? session, int index, ReadOnlySpan<byte> plaintext)
    {
        var recorded = session?.PlaintextHashFor(index);
        return recorded is not null
            && string.Equals(recorded, ChunkedUploadSessionRecord.HashPlaintext(plaintext), StringComparison.OrdinalIgnoreCase);
    }

    /// Set once the relay answers a presign request as one it does not support; from then
    /// on this uploader sends chunks through the relay itself.
    private bool _presignUnsupported;

    /// <summary>
    /// Any of these four statuses from the presign call makes the uploader stop trying presigning.
    /// </summary>
    private static bool IsProxyOnly(int statusCode) => statusCode is 404 or 405 or 409 or 501;

    private static bool IsTransient(Exception error) =>
        error is HttpRequestException or IOException or TaskCanceledException
        || (error is RelayException relay && relay.StatusCode >= 500);

    private static async Task ReadExactlyAsync(Stream source, Memory<byte> destination, CancellationToken ct)
    {
        var offset = 0;
        // Loops because a single ReadAsync may return fewer bytes than asked for.
        while (offset < destination.Length)
        {
            var read = await source.ReadAsync(destination[offset..], ct).ConfigureAwait(false);
            // End of stream before the chunk is full means the source is shorter than the
            // manifest's size.
            if (read == 0)
            {
                throw new ChunkedSourceChangedException(
                    "The file changed while it was being sent. Send it again to start over.");
            }

            offset += read;
        }
    }

    private static void ValidateSession(BeginChunkedUploadRequest request, BeginChunkedUploadResponse response)
    {
        // Checks identity, layout and the fixed 8 MiB chunk size against what was asked for, and
        // requires a usable upload session id.
        if (!string.Equals(request.ItemId, response.ItemId, StringComparison.Ordinal)
            || response.ChunkVersion != request.ChunkVersion
            || response.ChunkPlaintextBytes != ChunkedTransferProtocol.PlaintextChunkBytes
            || response.ChunkCount != request.ChunkCount
            || response.TotalSizeBytes != request.TotalSizeBytes
            || string.IsNullOrWhiteSpace(response.UploadSessionId))
        {
            throw new InvalidDataException("Relay returned a mismatched chunk upload session.");
        }
    }

    /// <summary>
    /// Thrown while uploading, private to this class, and always caught here: it carries a
    /// chunk index rather than anything worth showing anybody. Rethrown as the caller's own
    /// <see cref="ChunkedSourceChangedException"/> when the source cannot be read again from
    /// the start, so nothing outside this class has to know it exists.
    /// </summary>
    private sealed class ResumedChunkChangedException : IOException
    {
        /// <summary>
        /// Only the index goes into the message; the exception carries no other data.
        /// </summary>
        public ResumedChunkChangedException(int chunkIndex)
            : base($"Chunk {chunkIndex} of this file is no longer the chunk that was sent.")
        {
        }
    }

    /// <summary>
    /// Carries everything a batch needs after sealing: wire bytes and checksum for sending,
    /// plaintext length for progress, and nonce plus plaintext hash for the session record.
    /// </summary>
    private sealed record SealedChunk(
        int Index,
        byte[] Wire,
        string Checksum,
        int PlaintextLength,
        byte[] Nonce,
        string PlaintextHash);
}
