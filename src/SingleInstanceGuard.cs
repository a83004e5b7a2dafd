using System.IO.Pipes;

namespace ScanRepeater.Common;

/// <summary>
/// One running instance per user. The first process owns a named pipe; a later one connects to it
/// and asks it to show its window. A pipe is used because a named Mutex does not reach other
/// processes under Mono.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    private NamedPipeServerStream? _server;
    private NamedPipeClientStream? _client;
    private Task? _listener;

    private SingleInstanceGuard(string name) =>
        _pipeName = name + "." + Environment.UserName;

    public bool IsPrimary { get; private set; }

    /// <summary>
    /// Connects to a running instance's pipe if there is one; otherwise this process becomes the
    /// primary and opens the pipe at once, before any later start can look for it.
    /// </summary>
    public static SingleInstanceGuard Create(string name)
    {
        var guard = new SingleInstanceGuard(name);
        var client = new NamedPipeClientStream(".", guard._pipeName, PipeDirection.Out);
        try
        {
            client.Connect(300);
            guard._client = client;
            return guard;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            client.Dispose();
        }
        guard._server = NewServer(guard._pipeName);
        guard.IsPrimary = true;
        return guard;
    }

    /// <summary>
    /// Sends the activation request to the primary. False when this is the primary or the write
    /// failed.
    /// </summary>
    public bool NotifyPrimary()
    {
        if (_client == null) return false;
        try
        {
            _client.WriteByte(1);
            _client.Flush();
            return true;
        }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Each later start's request runs onActivate on the owner's UI thread.
    /// </summary>
    public void StartActivationListener(Control owner, Action onActivate)
    {
        if (!IsPrimary) return;
        _listener = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                using NamedPipeServerStream server = _server ??= NewServer(_pipeName);
                try
                {
                    await server.WaitForConnectionAsync(_cts.Token);
                    // A later start writes one byte; one that broke off reads as -1.
                    if (server.ReadByte() == 1 && !owner.IsDisposed) owner.BeginInvoke(onActivate);
                }
                catch (Exception) when (_cts.IsCancellationRequested) { return; }
                catch (IOException) { }
                finally { _server = null; }
            }
        });
    }

    private static NamedPipeServerStream NewServer(string pipeName) =>
        new(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    public void Dispose()
    {
        _cts.Cancel();
        _server?.Dispose();
        // The listener may have opened its next pipe just before the cancel; the name is free
        // only once it has ended.
        _listener?.Wait();
        _client?.Dispose();
    }
}
