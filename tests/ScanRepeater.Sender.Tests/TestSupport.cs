using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using ScanRepeater.Common;
using ScanRepeater.Sender.Protocol;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScanRepeater.Sender.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The per-user folders (Mono reads them from XDG_DATA_HOME and XDG_CONFIG_HOME) point into a
    /// fresh temporary folder, so no test sees or changes the user's own files.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryUserFolders()
    {
        string root = Path.Combine(Path.GetTempPath(), "scan-repeater-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "local"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "roaming"));
    }

    public static string SettingsFile => Path.Combine(UserDataLayout.LocalFolder, "sender-settings.json");

    public static object? Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, args);

    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static void WaitUntil(Func<bool> condition, int milliseconds = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            Thread.Sleep(50);
        }
    }
}

/// <summary>
/// A form running its own message loop on a thread of its own, as the program's UI thread does.
/// </summary>
internal sealed class UiThread : IDisposable
{
    private Form? _form;

    public UiThread(Func<Form> create, Action<Form>? started = null)
    {
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _form = create();
            _ = _form.Handle;
            started?.Invoke(_form);
            ready.Set();
            Application.Run(_form);
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    public Form Form => _form!;

    public T Invoke<T>(Func<T> function) => (T)Form.Invoke(function);

    public void Invoke(Action action) => Form.Invoke(action);

    /// <summary>
    /// «Настройки»: opens the settings dialog modally and returns it while its loop runs.
    /// </summary>
    public Form OpenSettings()
    {
        Form.BeginInvoke(() => TestSupport.Call(TestSupport.Field<SenderUi>(Form, "_ui"), "OpenSettings"));
        Form? dialog = null;
        TestSupport.WaitUntil(() => (dialog = Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal))) != null);
        return dialog!;
    }

    public void Dispose()
    {
        // RequestExit is the tray's Exit: a real close, not a hide to the tray.
        if (Form is MainForm main) Invoke(() => TestSupport.Call(main, "RequestExit"));
        else Invoke(Form.Close);
    }
}

/// <summary>
/// A server for the tests: it takes a sender's hello when its fingerprint matches Key on the
/// hello's channel, records each scan and acknowledges it.
/// </summary>
internal sealed class FakeServer : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public FakeServer(string key = "")
    {
        Key = key;
        _listener.Start();
        _ = AcceptAsync();
    }

    public string Key { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public BlockingCollection<WireMessage> Hellos { get; } = new();
    public BlockingCollection<WireMessage> Scans { get; } = new();

    public WireMessage NextScan()
    {
        Assert.True(Scans.TryTake(out WireMessage? scan, 10000), "no scan reached the server");
        return scan!;
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var sendLock = new SemaphoreSlim(1, 1);
        using (client)
        using (NetworkStream stream = client.GetStream())
        {
            try
            {
                WireMessage? hello = await WireProtocol.ReadAsync(stream, CancellationToken.None);
                if (hello == null) return;
                Hellos.Add(hello);
                bool accepted = hello.KeyFingerprint == PairingKey.Fingerprint(hello.Channel, Key);
                await WireProtocol.WriteAsync(stream, accepted ? new WireMessage { Type = "hello_ack" } : new WireMessage { Type = "error", Error = "refused" },
                    sendLock, CancellationToken.None);
                while (accepted && await WireProtocol.ReadAsync(stream, CancellationToken.None) is { } message)
                {
                    if (message.Type != "scan") continue;
                    Scans.Add(message);
                    await WireProtocol.WriteAsync(stream, new WireMessage { Type = "ack", Id = message.Id }, sendLock, CancellationToken.None);
                }
            }
            catch (IOException) { }
        }
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>
/// Holds the sender's single-instance pipe, so that a sender the test starts finds a running one,
/// asks it to show itself and ends: Activated then counts those starts.
/// </summary>
internal sealed class RunningSender : IDisposable
{
    private readonly UiThread _ui = new(() => new Form());
    private readonly SingleInstanceGuard _guard = SingleInstanceGuard.Create("RenreVik.ScanRepeater.Sender");
    private int _activations;

    public RunningSender()
    {
        Assert.True(_guard.IsPrimary);
        _guard.StartActivationListener(_ui.Form, () => Interlocked.Increment(ref _activations));
    }

    public int Activations => Volatile.Read(ref _activations);

    public void Dispose()
    {
        _guard.Dispose();
        _ui.Dispose();
    }
}
