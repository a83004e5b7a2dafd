using ScanRepeater.Sender.Protocol;

namespace ScanRepeater.Sender.Tests;

/// <summary>
/// A started sender, as Program starts it, connected to a test server; its scanner is the first
/// keyboard that Raw Input lists.
/// </summary>
public sealed class ScannerFixture : IDisposable
{
    internal FakeServer Server { get; } = new();
    internal RawKeyboardDevice Scanner { get; }
    internal RawKeyboardDevice OtherKeyboard { get; }
    internal UiThread Ui { get; }

    public ScannerFixture()
    {
        // Needs at least two keyboards listed: the first acts as scanner and the second as the
        // other keyboard.
        IReadOnlyList<RawKeyboardDevice> keyboards = RawInput.EnumerateKeyboards();
        Scanner = keyboards[0];
        OtherKeyboard = keyboards[1];
        // Saved before the form is built, so the sender starts with this port and scanner. The 200
        // ms idle flush ends codes that have no suffix key.
        new AppSettings
        {
            ServerHost = "localhost", TcpPort = Server.Port, ScannerDeviceName = Scanner.DeviceName,
            AutoCheckUpdates = false, IdleFlushMilliseconds = 200
        }.Save();
        Ui = new UiThread(() => new MainForm(), form => ((MainForm)form).StartRuntime());
        Assert.True(Server.Hellos.TryTake(out _, 10000), "the sender did not connect");
        TestSupport.WaitUntil(() => Ui.Invoke(() => TestSupport.Field<Label>(Ui.Form, "_connectionStatus").Text) == "Подключено");
    }

    internal void Press(RawKeyboardDevice device, params Keys[] keys)
    {
        foreach (Keys key in keys)
        {
            foreach (bool up in new[] { false, true })
            {
                // Make code 1 is a key release. 0x100 and 0x101 are WM_KEYDOWN and WM_KEYUP.
                var packet = new RawKeyboardPacket(device.Handle, (ushort)key, 0, (ushort)(up ? 1 : 0), up ? 0x101u : 0x100u);
                // Packets go straight to HandleRawKeyboard on the UI thread, with no real device
                // input.
                Ui.Invoke(() => TestSupport.Call(Ui.Form, "HandleRawKeyboard", packet));
            }
        }
    }

    internal void PressShifted(RawKeyboardDevice device, Keys key)
    {
        // Shift stays down across the whole press and release of key.
        Ui.Invoke(() => TestSupport.Call(Ui.Form, "HandleRawKeyboard", new RawKeyboardPacket(device.Handle, (ushort)Keys.ShiftKey, 0, 0, 0x100)));
        Press(device, key);
        Ui.Invoke(() => TestSupport.Call(Ui.Form, "HandleRawKeyboard", new RawKeyboardPacket(device.Handle, (ushort)Keys.ShiftKey, 0, 1, 0x101)));
    }

    internal void SelectLayout(int index) => Ui.Invoke(() => TestSupport.Field<ComboBox>(Ui.Form, "_scannerLayout").SelectedIndex = index);

    internal void SelectScanner(RawKeyboardDevice device) => Ui.Invoke(() => TestSupport.Field<ComboBox>(Ui.Form, "_scanner").SelectedItem = device);

    public void Dispose()
    {
        Ui.Dispose();
        Server.Dispose();
    }
}

public sealed class ScannerTests : IClassFixture<ScannerFixture>
{
    private readonly ScannerFixture _sender;

    /// <summary>
    /// The fixture is shared by every test, and some tests change the scanner or layout. Each test
    /// therefore resets both.
    /// </summary>
    public ScannerTests(ScannerFixture sender)
    {
        _sender = sender;
        _sender.SelectScanner(sender.Scanner);
        _sender.SelectLayout(0);
    }

    [Fact]
    public void A_code_ends_with_enter_tab_or_a_pause_and_reaches_the_server()
    {
        _sender.Press(_sender.Scanner, Keys.A, Keys.B, Keys.C, Keys.OemMinus, Keys.D1, Keys.D2, Keys.D3, Keys.Enter);
        WireMessage scan = _sender.Server.NextScan();
        Assert.Equal(("abc-123", "ENTER", "MAIN"), (scan.Value, scan.Suffix, scan.Channel));
        Assert.Equal("abc-123", _sender.Ui.Invoke(() => TestSupport.Field<Label>(_sender.Ui.Form, "_lastScan").Text));

        _sender.Press(_sender.Scanner, Keys.X, Keys.Y, Keys.Tab);
        scan = _sender.Server.NextScan();
        Assert.Equal(("xy", "TAB"), (scan.Value, scan.Suffix));

        // With no Enter or Tab, the idle flush sends the code with suffix NONE.
        _sender.Press(_sender.Scanner, Keys.Z, Keys.D9);
        scan = _sender.Server.NextScan();
        Assert.Equal(("z9", "NONE"), (scan.Value, scan.Suffix));
    }

    [Fact]
    public void Shift_backspace_and_escape_edit_the_code()
    {
        _sender.PressShifted(_sender.Scanner, Keys.H);
        // Back removes the X, and Shift+1 gives "!", so the result is "Hi!".
        _sender.Press(_sender.Scanner, Keys.I, Keys.X, Keys.Back);
        _sender.PressShifted(_sender.Scanner, Keys.D1);
        _sender.Press(_sender.Scanner, Keys.Enter);
        Assert.Equal("Hi!", _sender.Server.NextScan().Value);

        // Escape clears "junk", leaving only "ok".
        _sender.Press(_sender.Scanner, Keys.J, Keys.U, Keys.N, Keys.K, Keys.Escape, Keys.O, Keys.K, Keys.Enter);
        Assert.Equal("ok", _sender.Server.NextScan().Value);
    }

    [Fact]
    public void Other_keyboards_send_nothing_and_the_layout_decides_the_characters()
    {
        // The keys from the other keyboard must not be sent. The next scan seen must be the
        // Russian one.
        _sender.Press(_sender.OtherKeyboard, Keys.N, Keys.O, Keys.Enter);
        _sender.SelectLayout(1);
        // In RU-RU the QWERTY keys give йцукен.
        _sender.Press(_sender.Scanner, Keys.Q, Keys.W, Keys.E, Keys.R, Keys.T, Keys.Y, Keys.Enter);
        Assert.Equal("йцукен", _sender.Server.NextScan().Value);

        // Авто (Windows) translates through the system's current layout.
        _sender.SelectLayout(2);
        _sender.PressShifted(_sender.Scanner, Keys.A);
        _sender.Press(_sender.Scanner, Keys.OemMinus, Keys.B, Keys.Enter);
        Assert.Equal("A-b", _sender.Server.NextScan().Value);
        // Choosing a layout saves it at once.
        Assert.Equal("AUTO", AppSettings.Load().ScannerKeyboardLayout);
    }

    [Fact]
    public void Detection_picks_the_keyboard_that_scans_next()
    {
        // «Определить сканер» is clicked in the settings dialog; the scan's keys then also reach
        // the focused control there, as any keyboard's keys do.
        Form main = _sender.Ui.Form;
        Form dialog = _sender.Ui.OpenSettings();
        _sender.Ui.Invoke(() =>
        {
            // The second tab holds the detection controls.
            dialog.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
            Button detect = TestSupport.Field<Button>(main, "_detectScanner");
            detect.Focus();
            detect.PerformClick();
        });
        _sender.Press(_sender.OtherKeyboard, Keys.D, Keys.Enter);
        _sender.Ui.Invoke(() =>
        {
            // WM_KEYDOWN of Enter, as the message loop hands it to the focused control.
            var enter = Message.Create(dialog.ActiveControl!.Handle, 0x0100, (IntPtr)Keys.Enter, IntPtr.Zero);
            dialog.ActiveControl.PreProcessMessage(ref enter);
        });
        // The keys that win detection are still sent as a scan.
        Assert.Equal("d", _sender.Server.NextScan().Value);
        // That Enter does not start another detection that the next keyboard would win.
        Assert.StartsWith("Выбран", _sender.Ui.Invoke(() => TestSupport.Field<Label>(main, "_scannerStatus").Text));
        _sender.Ui.Invoke(dialog.Hide);
        // Hiding the dialog gives the main window back.
        TestSupport.WaitUntil(() => _sender.Ui.Invoke(() => main.Enabled));
        Assert.Equal(_sender.OtherKeyboard.DeviceName, AppSettings.Load().ScannerDeviceName);
        Assert.Equal(_sender.OtherKeyboard.DeviceName, _sender.Ui.Invoke(() => TestSupport.Field<TextBox>(_sender.Ui.Form, "_scannerDeviceId").Text));
    }

    [Fact]
    public void Fixed_layout_tables()
    {
        var up = new byte[256];
        var shift = new byte[256];
        // Right Shift (0xA1) alone counts as Shift.
        shift[0xA1] = 0x80;
        // Mode names ignore case and surrounding spaces. A null mode gives the EN-US symbols.
        Assert.Equal("q", RawInput.TranslateFixedLayout(0x51, up, "en-us"));
        Assert.Equal("Q@", RawInput.TranslateFixedLayout(0x51, shift, "EN-US") + RawInput.TranslateFixedLayout(0x32, shift, "EN-US"));
        Assert.Equal("\"|~", RawInput.TranslateFixedLayout(0xDE, shift, null) + RawInput.TranslateFixedLayout(0xDC, shift, null) + RawInput.TranslateFixedLayout(0xC0, shift, null));
        Assert.Equal("йЙ№", RawInput.TranslateFixedLayout(0x51, up, " ru-ru ") + RawInput.TranslateFixedLayout(0x51, shift, "RU-RU") + RawInput.TranslateFixedLayout(0x33, shift, "RU-RU"));
        Assert.Equal("жЁ.,", RawInput.TranslateFixedLayout(0xBA, up, "RU-RU") + RawInput.TranslateFixedLayout(0xC0, shift, "RU-RU")
            + RawInput.TranslateFixedLayout(0xBF, up, "RU-RU") + RawInput.TranslateFixedLayout(0xBF, shift, "RU-RU"));
        // Numpad digits ignore Shift; Enter and Tab, and every key in AUTO, have no fixed text.
        Assert.Equal("7", RawInput.TranslateFixedLayout(0x67, shift, "RU-RU"));
        Assert.Null(RawInput.TranslateFixedLayout(0x0D, up, "EN-US"));
        Assert.Null(RawInput.TranslateFixedLayout(0x41, up, "AUTO"));
    }

    [Fact]
    public void Layout_self_test_checks_both_modes_or_the_one_named()
    {
        Assert.Equal(0, LayoutSelfTest.Run(null));
        Assert.Equal(0, LayoutSelfTest.Run("ru-RU"));
        // An unknown mode returns 2.
        Assert.NotEqual(0, LayoutSelfTest.Run("XX"));
    }
}
