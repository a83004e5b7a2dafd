/*
 * Keeps a reconnecting TCP link to a server and sends scan messages over it one at a time, each
 * waiting for the server's ack before the next is sent. Start runs RunAsync in the background. For
 * each connection, RunAsync does a hello/hello_ack handshake and then runs SendLoopAsync and
 * ReadLoopAsync together until either one ends. The send loop registers a waiter in _ackWaiters,
 * and the read loop completes it when the matching ack arrives; the read loop also sends pings.
 * Scans are accepted only while connected, and the queue is emptied whenever a connection ends or
 * the client stops.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using ScanRepeater.Sender.Protocol;

namespace ScanRepeater.Sender;

internal sealed class SenderClient : IAsyncDisposable
{
    /// <summary>
    /// Shared by every WireProtocol.WriteAsync call in this class, covering the send loop's scans,
    /// the read loop's pings and the handshake alike.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Counts enqueued scans plus extra wake-ups. SendLoopAsync waits on it only when the queue is
    /// empty, so a surplus count costs just one empty peek.
    /// </summary>
    private readonly SemaphoreSlim _queueSignal = new(0);
    private readonly ConcurrentQueue<WireMessage> _queue = new();
    /// <summary>
    /// SendLoopAsync adds an entry keyed by message id before writing a scan. ReadLoopAsync
    /// completes it when an ack carrying that id arrives, ignoring case.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _ackWaiters =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly PendingScanStore _store = new();
    private CancellationTokenSource? _cts;
    private Task? _loopTask;
    /// <summary>
    /// Set to 1 only after hello_ack and back to 0 on any disconnect or stop. It is read with
    /// Volatile because QueueScan runs on caller threads.
    /// </summary>
    private int _connected;

    public event Action<string>? StatusChanged;
    public event Action<string>? Log;

    public int PendingCount => _queue.Count;
    public bool IsConnected => Volatile.Read(ref _connected) == 1;

    public SenderClient()
    {
        _store.Clear();
    }

    public void Start(AppSettings settings)
    {
        // A call while the loop is still running is ignored, so new settings take effect only
        // through RestartAsync.
        if (_loopTask is not null && !_loopTask.IsCompleted)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loopTask = Task.Run(() => RunAsync(settings, _cts.Token));
    }

    public async Task RestartAsync(AppSettings settings)
    {
        await StopAsync();
        Start(settings);
    }

    public void QueueScan(string value, string suffix, string channel, string source)
    {
        if (string.IsNullOrEmpty(value))
        {
            return;
        }

        if (!IsConnected)
        {
            // Never accumulate a backlog of scans to be replayed much later.
            Log?.Invoke($"Dropped scan while disconnected: {value}");
            return;
        }

        // The id is a 32-character hex GUID, and the server's ack must echo it for the scan to
        // leave the queue.
        WireMessage message = new()
        {
            Type = "scan",
            Id = Guid.NewGuid().ToString("N"),
            Value = value,
            Suffix = suffix,
            Channel = NormalizeChannel(channel),
            Source = source,
            Timestamp = DateTimeOffset.Now
        };

        _queue.Enqueue(message);
        _queueSignal.Release();
        Log?.Invoke($"Queued scan: {value} [{message.Id}]");
    }

    private async Task RunAsync(AppSettings settings, CancellationToken cancellationToken)
    {
        // Reconnect delay in milliseconds. It resets to 1000 after each accepted handshake and
        // doubles after each connection end, capped at 10000: 1 s, 2 s, 4 s, 8 s, 10 s, 10 s.
        int delay = 1000;
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                StatusChanged?.Invoke("Подключение...");
                using TcpClient tcp = new() { NoDelay = true };
                await tcp.ConnectAsync(settings.ServerHost, settings.TcpPort, cancellationToken);
                using NetworkStream stream = tcp.GetStream();

                await WireProtocol.WriteAsync(stream, new WireMessage
                {
                    Type = "hello",
                    Role = "sender",
                    ClientId = settings.ClientId,
                    Name = string.IsNullOrWhiteSpace(settings.ClientName) ? Environment.MachineName : settings.ClientName,
                    Channel = NormalizeChannel(settings.Channel),
                    KeyFingerprint = PairingKey.Fingerprint(settings.Channel, settings.PairingKey),
                    Timestamp = DateTimeOffset.Now
                }, _sendLock, cancellationToken);

                // A null reply (stream ended) or any type other than hello_ack counts as a
                // connection failure and is reported by the generic catch below.
                var hello = await WireProtocol.ReadAsync(stream, cancellationToken);
                if (hello is null || hello.Type != "hello_ack")
                {
                    throw new IOException("Server did not accept connection");
                }

                Interlocked.Exchange(ref _connected, 1);
                StatusChanged?.Invoke("Подключено");
                Log?.Invoke(
                    $"Connected to {settings.ServerHost}:{settings.TcpPort} " +
                    $"[{NormalizeChannel(settings.Channel)}] key={PairingKey.Short(PairingKey.Fingerprint(settings.Channel, settings.PairingKey))}");
                delay = 1000;
                // An extra wake-up so the send loop, started next, checks the queue at once.
                _queueSignal.Release();

                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                Task sender = SendLoopAsync(stream, linked.Token);
                Task reader = ReadLoopAsync(stream, linked.Token);
                // Whichever loop finishes first ends this connection. The other loop is cancelled
                // through the linked token and awaited with its errors swallowed. Awaiting the
                // first task then rethrows its error, such as an ack timeout, so it gets logged.
                Task completed = await Task.WhenAny(sender, reader);
                linked.Cancel();
                try
                {
                    await Task.WhenAll(sender, reader);
                }
                catch
                {
                }
                await completed;
            }
            catch (OperationCanceledException)
            {
                // Reached when StopAsync cancels the token, and ends the reconnect loop.
                break;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Нет соединения");
                Log?.Invoke($"Connection error: {ex.Message}");
            }

            // Runs after every connection end. It marks the client disconnected, discards unsent
            // scans and cancels pending ack waiters.
            Interlocked.Exchange(ref _connected, 0);
            DropQueuedScans("connection closed");
            foreach (TaskCompletionSource<bool> waiter in _ackWaiters.Values)
            {
                waiter.TrySetCanceled();
            }
            _ackWaiters.Clear();
            try
            {
                // Cancellation during the backoff wait also exits the loop.
                await Task.Delay(delay, cancellationToken);
            }
            catch
            {
                break;
            }
            delay = Math.Min(delay * 2, 10000);
        }
    }

    private async Task SendLoopAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Peek rather than dequeue: the scan stays at the head until acked, so at most one
            // scan is in flight and order is kept.
            if (!_queue.TryPeek(out WireMessage? message))
            {
                await _queueSignal.WaitAsync(cancellationToken);
                continue;
            }

            string id = message.Id ?? throw new InvalidDataException("Queued scan has no event id");
            // Asynchronous continuations keep this loop from resuming on the read loop's thread
            // when TrySetResult is called there.
            TaskCompletionSource<bool> waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the write so an ack that arrives immediately still finds its
            // waiter.
            _ackWaiters[id] = waiter;
            try
            {
                await WireProtocol.WriteAsync(stream, message, _sendLock, cancellationToken);
                Log?.Invoke($"Sent scan: {message.Value} [{id}]");
                using CancellationTokenSource ackTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // Each scan gets 15 s for its ack. A timeout becomes the IOException below, which
                // ends the connection, drops the queue and triggers a reconnect.
                ackTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                await waiter.Task.WaitAsync(ackTimeout.Token);
                // Removes the head, which is the scan just acknowledged unless the queue was
                // emptied in the meantime.
                if (_queue.TryDequeue(out WireMessage? acked))
                {
                    Log?.Invoke($"Server ACK {acked.Id}");
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new IOException($"Server ACK timeout for {id}");
            }
            finally
            {
                _ackWaiters.TryRemove(id, out _);
            }
        }
    }

    private async Task ReadLoopAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // A ping is due 10 s after the previous one, whatever other traffic flows.
        DateTime nextPing = DateTime.UtcNow.AddSeconds(10);
        // A frame read stays pending across pings: a cancelled socket read under Mono still takes
        // the next bytes, and the frame they begin would be lost.
        Task<WireMessage?>? pendingRead = null;
        while (!cancellationToken.IsCancellationRequested)
        {
            using CancellationTokenSource readCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The read is awaited only until the next ping is due. For example, with 4 s left, the
            // wait is cancelled after 4 s, a ping goes out, and the same pending read is awaited
            // again.
            TimeSpan timeout = nextPing - DateTime.UtcNow;
            if (timeout <= TimeSpan.Zero)
            {
                await WireProtocol.WriteAsync(
                    stream,
                    new WireMessage { Type = "ping", Timestamp = DateTimeOffset.Now },
                    _sendLock,
                    cancellationToken);
                nextPing = DateTime.UtcNow.AddSeconds(10);
                continue;
            }

            readCts.CancelAfter(timeout);
            try
            {
                // The read is started with the connection token, not readCts, so the ping deadline
                // abandons only the wait and not the read itself.
                pendingRead ??= WireProtocol.ReadAsync(stream, cancellationToken);
                WireMessage? message = await pendingRead.WaitAsync(readCts.Token);
                pendingRead = null;
                // Null means the stream closed; the loop ends normally and RunAsync reconnects.
                if (message is null)
                {
                    break;
                }

                if (message.Type == "ack" && !string.IsNullOrWhiteSpace(message.Id))
                {
                    Log?.Invoke($"ACK {message.Id}");
                    // An ack whose id has no waiter, for example one that already timed out, is
                    // ignored, and a repeated ack is harmless because TrySetResult.
                    if (_ackWaiters.TryGetValue(message.Id, out TaskCompletionSource<bool>? waiter))
                    {
                        waiter.TrySetResult(true);
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                await WireProtocol.WriteAsync(
                    stream,
                    new WireMessage { Type = "ping", Timestamp = DateTimeOffset.Now },
                    _sendLock,
                    cancellationToken);
                nextPing = DateTime.UtcNow.AddSeconds(10);
            }
        }
    }

    public async Task StopAsync()
    {
        // Marked disconnected first, so QueueScan rejects new scans while the loop shuts down.
        Interlocked.Exchange(ref _connected, 0);
        DropQueuedScans("sender stopped");
        if (_cts is null)
        {
            StatusChanged?.Invoke("Остановлен");
            return;
        }

        _cts.Cancel();
        // An extra release in case the send loop is waiting on the semaphore.
        _queueSignal.Release();
        if (_loopTask is not null)
        {
            try
            {
                // Errors from the loop are swallowed so the state reset below always runs.
                await _loopTask;
            }
            catch
            {
            }
        }
        _cts.Dispose();
        _cts = null;
        _loopTask = null;
        StatusChanged?.Invoke("Остановлен");
    }

    private void DropQueuedScans(string reason)
    {
        int dropped = 0;
        while (_queue.TryDequeue(out _))
        {
            dropped++;
        }

        // Drains leftover semaphore counts without blocking, so a later connection does not wake
        // for discarded scans.
        while (_queueSignal.Wait(0))
        {
        }

        if (dropped > 0)
        {
            Log?.Invoke($"Dropped {dropped} queued scan(s): {reason}");
        }
    }

    private static string NormalizeChannel(string? channel)
    {
        // A blank value becomes "MAIN"; otherwise the value is trimmed and upper-cased, so " line2
        // " becomes "LINE2".
        return string.IsNullOrWhiteSpace(channel) ? "MAIN" : channel.Trim().ToUpperInvariant();
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the loop before disposing the semaphores it uses.
        await StopAsync();
        _sendLock.Dispose();
        _queueSignal.Dispose();
    }
}
