/*
 * Pulls the items a device missed from the relay in created_at order, hands each unseen one to the
 * receive callback, and persists a cursor plus a bounded list of received IDs after every step.
 * Live events share one semaphore with catch-up, so the two never interleave. Until a catch-up
 * finishes, live items are remembered but do not move the cursor. This keeps a newer live item
 * from pushing the resume point past items that were still missed.
 */
using System.Globalization;

namespace TorroRa.Core.Net;

/// <summary>
/// Closes the receive-start gap before WebSocket events are accepted as current traffic.
/// The checkpoint's composite boundary preserves items with the same indexed timestamp.
/// </summary>
public sealed class ReceiveCatchUpCoordinator
{
    /// <summary>
    /// Page size for ListItemsSinceAsync. A page that comes back exactly this full is taken to mean
    /// more items may follow.
    /// </summary>
    internal const int CatchUpLimit = 500;
    /// <summary>
    /// Trimming happens only after a catch-up completes or on a synchronized live event, so the ID
    /// window can grow past 500 while a catch-up is running.
    /// </summary>
    internal const int RememberedItemLimit = 500;

    private readonly IItemHistoryRelayApi _relay;
    private readonly string _deviceSecret;
    private readonly Func<WsEvent, CancellationToken, Task<string>> _receive;
    private readonly Func<ReceiveCheckpoint, Task> _checkpointChanged;
    private readonly HashSet<string> _ignored;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Kept in step with _received: the set answers lookups, and the queue gives oldest-first
    /// eviction and the order written to the checkpoint.
    /// </summary>
    private readonly Queue<string> _receivedOrder = new();
    private readonly HashSet<string> _received = new(StringComparer.Ordinal);
    private string? _cursor;
    /// <summary>
    /// False from construction until a catch-up completes. It is cleared again at every connect and
    /// on any catch-up failure.
    /// </summary>
    private bool _synchronized;

    /// <summary>
    /// Adapts a synchronous checkpoint callback to the async overload by returning an
    /// already-completed task.
    /// </summary>
    public ReceiveCatchUpCoordinator(
        IItemHistoryRelayApi relay,
        string deviceSecret,
        ReceiveCheckpoint checkpoint,
        Func<WsEvent, CancellationToken, Task<string>> receive,
        Action<ReceiveCheckpoint> checkpointChanged,
        IReadOnlyCollection<string>? ignoredItemIds = null)
        : this(relay, deviceSecret, checkpoint, receive,
            cp => { checkpointChanged(cp); return Task.CompletedTask; }, ignoredItemIds)
    {
    }

    public ReceiveCatchUpCoordinator(
        IItemHistoryRelayApi relay,
        string deviceSecret,
        ReceiveCheckpoint checkpoint,
        Func<WsEvent, CancellationToken, Task<string>> receive,
        Func<ReceiveCheckpoint, Task> checkpointChanged,
        IReadOnlyCollection<string>? ignoredItemIds = null)
    {
        ArgumentNullException.ThrowIfNull(relay);
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceSecret);
        ArgumentNullException.ThrowIfNull(checkpoint);
        ArgumentNullException.ThrowIfNull(receive);
        ArgumentNullException.ThrowIfNull(checkpointChanged);

        _relay = relay;
        _deviceSecret = deviceSecret;
        _receive = receive;
        _checkpointChanged = checkpointChanged;
        _ignored = ignoredItemIds is null
            ? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(ignoredItemIds, StringComparer.Ordinal);
        // A blank cursor is treated as null, so the first catch-up asks the relay with no lower
        // bound.
        _cursor = string.IsNullOrWhiteSpace(checkpoint.Cursor) ? null : checkpoint.Cursor;
        foreach (var itemId in checkpoint.ReceivedItemIds)
        {
            // Blank and duplicate IDs are skipped, so the queue never holds an ID twice and stays
            // the same size as the set.
            if (!string.IsNullOrWhiteSpace(itemId) && _received.Add(itemId))
            {
                _receivedOrder.Enqueue(itemId);
            }
        }
    }

    public async Task OnConnectedAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // A new connection may have missed items, so live events stop advancing the cursor
            // until this catch-up finishes.
            _synchronized = false;
            while (true)
            {
                var requestedCursor = _cursor;
                var items = await _relay.ListItemsSinceAsync(
                    CatchUpLimit, requestedCursor, _deviceSecret, ct);
                // Sorting by parsed instants rather than by strings orders mixed offsets
                // correctly. Any unparseable created_at throws here, before anything in the page
                // is delivered.
                var ordered = items.OrderBy(item => ParseCreatedAt(item.CreatedAt)).ToArray();

                // A full equal-timestamp tie cannot advance beyond an unprocessed item.
                if (ordered.Length == 0 ||
                    string.Equals(ordered[^1].CreatedAt, requestedCursor, StringComparison.Ordinal))
                {
                    break;
                }

                foreach (var item in ordered)
                {
                    // Skipped items still move the cursor, so the next page request starts past
                    // them.
                    if (_ignored.Contains(item.ItemId) || _received.Contains(item.ItemId))
                    {
                        AdvanceCursor(item.CreatedAt);
                        await PublishCheckpointAsync();
                        continue;
                    }

                    var returnedCursor = await _receive(
                        new WsEvent("item", item.ItemId, item.Type), ct);
                    // Compares instants, not text, so two formats of the same moment are accepted.
                    if (ParseCreatedAt(returnedCursor) != ParseCreatedAt(item.CreatedAt))
                    {
                        throw new InvalidDataException(
                            "Relay metadata and item body returned different created_at cursors.");
                    }

                    // Remember, advance, then persist for each item, so a crash mid-page resumes
                    // right after the last delivered item.
                    Remember(item.ItemId);
                    AdvanceCursor(item.CreatedAt);
                    await PublishCheckpointAsync();
                }

                // Stop on a short page or when the cursor did not move. For example, pages of 500
                // then 200 end after the second request.
                if (items.Count < CatchUpLimit ||
                    string.Equals(_cursor, requestedCursor, StringComparison.Ordinal))
                {
                    break;
                }
            }

            // Publishing here happens even if nothing changed, so the saved state reflects the
            // finished catch-up before the ID window is trimmed.
            _synchronized = true;
            await PublishCheckpointAsync();
            if (_receivedOrder.Count > RememberedItemLimit)
            {
                TrimRememberedItems();
                await PublishCheckpointAsync();
            }
        }
        catch
        {
            _synchronized = false;
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task HandleLiveAsync(WsEvent item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item);
        await _gate.WaitAsync(ct);
        try
        {
            // A duplicate live event returns without calling the receive callback or publishing.
            if (_ignored.Contains(item.ItemId) || _received.Contains(item.ItemId))
            {
                return;
            }

            var createdAt = await _receive(item, ct);
            // Used only as a check: an invalid value throws before Remember, so the item is not
            // recorded and can be delivered again.
            ParseCreatedAt(createdAt);
            Remember(item.ItemId);
            // Before synchronization, the ID is still remembered, so the later catch-up skips the
            // item instead of receiving it twice.
            if (_synchronized)
            {
                AdvanceCursor(createdAt);
            }
            await PublishCheckpointAsync();
            if (_synchronized && _receivedOrder.Count > RememberedItemLimit)
            {
                TrimRememberedItems();
                await PublishCheckpointAsync();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Remember(string itemId)
    {
        if (!_received.Add(itemId))
        {
            return; // A retry/replay must not inflate the bounded ID window.
        }
        _receivedOrder.Enqueue(itemId);
    }

    // Receipt may outlive the selected retention, but the checkpoint is bounded.
    private void TrimRememberedItems()
    {
        while (_receivedOrder.Count > RememberedItemLimit)
        {
            _received.Remove(_receivedOrder.Dequeue());
        }
    }

    /// <summary>
    /// The cursor only moves forward. A stored cursor that no longer parses is replaced by the
    /// candidate.
    /// </summary>
    private void AdvanceCursor(string candidate)
    {
        var candidateTime = ParseCreatedAt(candidate);
        if (_cursor is null ||
            !DateTimeOffset.TryParse(_cursor, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var currentTime) ||
            candidateTime > currentTime)
        {
            _cursor = candidate;
        }
    }

    private static DateTimeOffset ParseCreatedAt(string? value)
    {
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed;
        }
        throw new InvalidDataException("The relay item response did not include a valid created_at cursor.");
    }

    private Task PublishCheckpointAsync()
    {
        // ToArray snapshots the queue, so the published checkpoint does not change as later items
        // are remembered or trimmed.
        return _checkpointChanged(new ReceiveCheckpoint(_cursor, _receivedOrder.ToArray()));
    }
}
