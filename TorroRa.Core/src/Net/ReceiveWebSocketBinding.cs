/*
 * Subscribes to the source's connection and item events in the constructor and turns each one into
 * a task chained after the previous task. This runs coordinator calls one at a time, in arrival
 * order. A disconnect event queues nothing. Failures other than shutdown cancellation go to
 * onError without stopping the chain. Dispose unsubscribes and drops later events, but work
 * already queued still runs.
 */
namespace TorroRa.Core.Net;

/// <summary>
/// Attaches a <see cref="ReceiveCatchUpCoordinator"/> to a WebSocket event source and
/// runs its catch-up/live operations strictly one at a time, in arrival order — the
/// event callbacks are synchronous, so queuing here keeps back-to-back connect/item
/// events from overlapping (which would break the coordinator's "sequential only"
/// contract).
/// </summary>
public sealed class ReceiveWebSocketBinding : IDisposable
{
    private readonly IRelayWebSocketEventSource _source;
    private readonly ReceiveCatchUpCoordinator _coordinator;
    private readonly CancellationToken _cancellationToken;
    private readonly Action<Exception> _onError;
    private bool _disposed;
    private readonly object _sync = new();
    /// <summary>
    /// The last link of the chain. It is read and replaced only under _sync.
    /// </summary>
    private Task _tail = Task.CompletedTask;

    public ReceiveWebSocketBinding(
        IRelayWebSocketEventSource source,
        ReceiveCatchUpCoordinator coordinator,
        CancellationToken cancellationToken,
        Action<Exception> onError)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(onError);
        _source = source;
        _coordinator = coordinator;
        _cancellationToken = cancellationToken;
        _onError = onError;
        _source.ConnectionChanged += OnConnectionChanged;
        _source.ItemReceived += OnItemReceived;
    }

    /// <summary>Completes once every catch-up/live operation queued so far has finished.</summary>
    public Task DrainAsync()
    {
        lock (_sync)
        {
            // Returns the tail as of this call, so operations queued afterwards are not awaited.
            return _tail;
        }
    }

    private void OnConnectionChanged(bool connected)
    {
        if (connected)
        {
            Enqueue(ct => _coordinator.OnConnectedAsync(ct));
        }
    }

    private void OnItemReceived(WsEvent item)
    {
        Enqueue(ct => _coordinator.HandleLiveAsync(item, ct));
    }

    private void Enqueue(Func<CancellationToken, Task> operation)
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Each new task awaits the previous one. Because RunAfterAsync catches operation
            // failures itself, a failing step does not stop the steps after it.
            _tail = RunAfterAsync(_tail, operation);
        }
    }

    // Must stay non-static: it reads _cancellationToken and _onError of this instance.
    // A Dispose racing the check below can still let one last operation reach the
    // coordinator once — acceptable, and bounded by its own per-operation CT.
    private async Task RunAfterAsync(Task previous, Func<CancellationToken, Task> operation)
    {
        await previous;
        // After cancellation, queued steps skip the coordinator entirely, so the chain finishes
        // quickly.
        if (_cancellationToken.IsCancellationRequested) return;
        try
        {
            await operation(_cancellationToken);
        }
        catch (OperationCanceledException) when (_cancellationToken.IsCancellationRequested)
        {
            // Shutdown/restart — nothing more to do for this event.
        }
        catch (Exception ex)
        {
            _onError(ex);
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // A second Dispose is a no-op, so the handlers are never removed twice.
            if (_disposed) return;
            _disposed = true;
            _source.ConnectionChanged -= OnConnectionChanged;
            _source.ItemReceived -= OnItemReceived;
        }
    }
}
