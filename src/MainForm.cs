/*
 * Reads keystrokes from one chosen keyboard-style scanner through Raw Input, rebuilds the typed
 * text from its own key state and the chosen layout, and sends each finished scan to SenderClient.
 * The handle registers for WM_INPUT, and WndProc passes each packet through HandleRawKeyboard and
 * ProcessScannerKey into _scanBuffer. FinalizeScan queues the buffer on Enter, on Tab, or when the
 * idle timer fires. The shared _settings object is filled from the controls and saved on device or
 * layout changes, on apply and on close. A user close hides the form to the tray unless
 * _exitRequested was set first.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace ScanRepeater.Sender;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Win32 virtual-key codes; both generic and left/right modifier codes are listed so IsModifier
    /// matches whichever one a packet carries.
    /// </summary>
    private const ushort VK_BACK = 0x08;
    private const ushort VK_TAB = 0x09;
    private const ushort VK_RETURN = 0x0D;
    private const ushort VK_SHIFT = 0x10;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_MENU = 0x12;
    private const ushort VK_CAPITAL = 0x14;
    private const ushort VK_ESCAPE = 0x1B;
    private const ushort VK_NUMLOCK = 0x90;
    private const ushort VK_SCROLL = 0x91;
    private const ushort VK_LSHIFT = 0xA0;
    private const ushort VK_RSHIFT = 0xA1;
    private const ushort VK_LCONTROL = 0xA2;
    private const ushort VK_RCONTROL = 0xA3;
    private const ushort VK_LMENU = 0xA4;
    private const ushort VK_RMENU = 0xA5;

    /// <summary>
    /// Loaded once in the constructor and mutated in place by every handler. The client receives it
    /// through Start and RestartAsync.
    /// </summary>
    private AppSettings _settings;
    private AvailableUpdate? _availableUpdate;
    private SenderUi? _ui;
    /// <summary>
    /// Set by BeginScannerDetection and cleared by the next key-down from any known keyboard.
    /// </summary>
    private bool _detecting;
    /// <summary>
    /// Separates a real exit from a user close, which FormClosing turns into hiding to the tray.
    /// </summary>
    private bool _exitRequested;

    private readonly TextBox _serverHost = TextBox(280);
    private readonly NumericUpDown _tcpPort = PortBox(47650);
    private readonly NumericUpDown _apiPort = PortBox(47651);
    private readonly TextBox _channel = TextBox(180);
    private readonly TextBox _clientName = TextBox(280);
    private readonly TextBox _pairingKey = TextBox(360, password: true);
    private readonly TextBox _internetUpdateUrl = TextBox(520);
    private readonly CheckBox _autoCheckUpdates = Check("Проверять обновления автоматически");
    private readonly CheckBox _startWithWindows = Check("Запускать с Windows");
    private readonly CheckBox _minimizeToTray = Check("Сворачивать в трей");
    private readonly ComboBox _scanner = new() { Width = 430, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _scannerLayout = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _scannerDeviceId = TextBox(500, readOnly: true);
    private readonly Button _copyScannerDeviceId = ActionButton("Копировать ID", enabled: false);
    private readonly Button _refreshDevices = ActionButton("Обновить список");
    private readonly Button _detectScanner = ActionButton("Определить сканер");
    private readonly Label _connectionStatus = Status("Остановлен");
    private readonly Label _scannerStatus = Status("Сканер не выбран");
    private readonly Label _lastScan = Status("—");
    private readonly Label _updateStatus = Status($"Версия {UpdateManager.CurrentVersion}");
    private readonly ListBox _log = new() { Dock = DockStyle.Fill, HorizontalScrollbar = true };
    /// <summary>
    /// Idle timer: a scan with no Enter or Tab terminator is sent with suffix NONE once no key has
    /// arrived for one interval.
    /// </summary>
    private readonly System.Windows.Forms.Timer _flushTimer = new();
    private readonly SenderClient _client = new();
    private readonly StringBuilder _scanBuffer = new();
    /// <summary>
    /// Key state table in the layout ToUnicodeEx reads: bit 0x80 means down, bit 0x01 means
    /// toggled. Down bits come only from the scanner's packets, so modifiers held on another
    /// keyboard do not change the translated text.
    /// </summary>
    private readonly byte[] _keyState = new byte[256];
    /// <summary>
    /// Maps a Raw Input device handle to its device; RefreshDevices rebuilds it.
    /// </summary>
    private readonly Dictionary<nint, RawKeyboardDevice> _devicesByHandle = new();
    private readonly NotifyIcon _trayIcon = new();

    public MainForm()
    {
        // Items are added before SelectScannerLayoutMode, which picks an index among them: 0
        // EN-US, 1 RU-RU, 2 AUTO.
        _settings = AppSettings.Load();
        LoadSettingsIntoControls();
        _scannerLayout.Items.AddRange(["English (US)", "Русская", "Авто (Windows)"]);
        SelectScannerLayoutMode();
        // Clamped to 100..5000 ms, so a stored 50 becomes 100 and 8000 becomes 5000.
        _flushTimer.Interval = Math.Clamp(_settings.IdleFlushMilliseconds, 100, 5000);
        // Besides the controls, the UI gets three callbacks: apply settings, stop the client, and
        // check updates with an install prompt.
        _ui = SenderUi.Build(this, _serverHost, _tcpPort, _apiPort, _channel, _clientName, _pairingKey, _internetUpdateUrl,
            _autoCheckUpdates, _startWithWindows, _minimizeToTray, _scanner, _scannerLayout, _scannerDeviceId, _copyScannerDeviceId,
            _refreshDevices, _detectScanner, _connectionStatus, _scannerStatus, _lastScan, _updateStatus, _log,
            ApplyAsync, () => _client.StopAsync(), () => CheckUpdatesAsync(promptInstall: true));
        ConfigureTray();
        // Events are wired last, so setting the layout index above does not fire
        // ScannerLayoutChanged, which would save and log.
        WireEvents();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Runs on every handle creation, so a recreated handle is registered again.
        RawInput.RegisterKeyboardSink(Handle);
    }

    /// <summary>
    /// Autostart errors are only logged. Devices are listed before the client starts, and the
    /// automatic update check runs without waiting and without prompting.
    /// </summary>
    internal void StartRuntime()
    {
        try
        {
            StartupManager.Apply(_settings.StartWithWindows);
        }
        catch (Exception ex)
        {
            AddLog("Autostart error: " + ex.Message);
        }

        RefreshDevices();
        _client.Start(_settings);
        if (_settings.AutoCheckUpdates)
        {
            _ = CheckUpdatesAsync(promptInstall: false);
        }
    }

    internal void StartInTray()
    {
        ShowInTaskbar = false;
        WindowState = FormWindowState.Minimized;
        _trayIcon.Visible = true;
    }

    protected override void WndProc(ref Message m)
    {
        // Exceptions are logged rather than thrown out of the message loop, and base.WndProc still
        // runs for every message.
        if (m.Msg == RawInput.WM_INPUT)
        {
            try
            {
                RawKeyboardPacket? packet = RawInput.ReadKeyboardPacket(m.LParam);
                if (packet != null) HandleRawKeyboard(packet.Value);
            }
            catch (Exception ex)
            {
                AddLog("Raw Input error: " + ex.Message);
            }
        }

        base.WndProc(ref m);
    }

    private void WireEvents()
    {
        _refreshDevices.Click += (_, _) => RefreshDevices();
        _detectScanner.Click += (_, _) => BeginScannerDetection();
        _scanner.SelectedIndexChanged += (_, _) => ScannerSelectionChanged();
        _scannerLayout.SelectedIndexChanged += (_, _) => ScannerLayoutChanged();
        _copyScannerDeviceId.Click += (_, _) => CopyScannerDeviceId();
        _flushTimer.Tick += (_, _) => FinalizeScan("NONE");
        // The client may raise these off the UI thread; both handlers marshal back with
        // BeginInvoke.
        _client.StatusChanged += SetConnectionStatus;
        _client.Log += AddLog;
        Resize += MainForm_Resize;
        FormClosing += MainForm_FormClosing;
    }

    private void LoadSettingsIntoControls()
    {
        _serverHost.Text = _settings.ServerHost;
        // Clamped to the NumericUpDown range 1..65535, because setting Value outside
        // Minimum/Maximum throws.
        _tcpPort.Value = Math.Clamp(_settings.TcpPort, 1, 65535);
        _apiPort.Value = Math.Clamp(_settings.ApiPort, 1, 65535);
        _channel.Text = _settings.Channel;
        _clientName.Text = _settings.ClientName;
        _pairingKey.Text = _settings.PairingKey;
        _internetUpdateUrl.Text = _settings.InternetUpdateManifestUrl;
        _autoCheckUpdates.Checked = _settings.AutoCheckUpdates;
        _startWithWindows.Checked = _settings.StartWithWindows;
        _minimizeToTray.Checked = _settings.MinimizeToTray;
    }

    private void HandleRawKeyboard(RawKeyboardPacket packet)
    {
        // An unknown handle, such as a device plugged in after the last refresh, triggers one
        // refresh and a second lookup. A packet that is still unknown is dropped.
        if (!_devicesByHandle.TryGetValue(packet.DeviceHandle, out RawKeyboardDevice? device))
        {
            RefreshDevices();
            _devicesByHandle.TryGetValue(packet.DeviceHandle, out device);
        }

        if (device == null) return;

        // The first key-down from any known keyboard selects that device. Processing then
        // continues below with the name now matching, so that test scan is also buffered and sent.
        // SelectDeviceByName can raise the selection handler, which saves too.
        if (_detecting && !packet.IsBreak)
        {
            _detecting = false;
            _settings.ScannerDeviceName = device.DeviceName;
            SelectDeviceByName(device.DeviceName);
            _settings.Save();
            SetScannerStatus("Выбран: " + device.DisplayName, Color.FromArgb(22, 163, 74));
            UpdateScannerDeviceDetails(device);
            AddLog("Scanner detected: " + device.DeviceName);
        }

        // With no scanner chosen, every key is ignored. Matching uses the saved device name,
        // ignoring case.
        if (string.IsNullOrWhiteSpace(_settings.ScannerDeviceName)) return;
        if (!string.Equals(device.DeviceName, _settings.ScannerDeviceName, StringComparison.OrdinalIgnoreCase)) return;
        ProcessScannerKey(packet);
    }

    private void ProcessScannerKey(RawKeyboardPacket packet)
    {
        int vkey = packet.VKey;
        // Guards the index into the 256-entry key state table.
        if (vkey is < 0 or > 255) return;

        // Lock-key toggles are copied from the system each time, because only the scanner's own
        // key transitions are tracked here.
        UpdateToggleState(VK_CAPITAL);
        UpdateToggleState(VK_NUMLOCK);
        UpdateToggleState(VK_SCROLL);

        // Key-up only clears the down bit and adds no text.
        if (packet.IsBreak)
        {
            _keyState[vkey] &= unchecked((byte)~0x80);
            return;
        }

        _keyState[vkey] |= 0x80;

        // A modifier key-down just sets its bit, so a following letter translates as shifted.
        if (IsModifier(packet.VKey)) return;

        if (packet.VKey == VK_RETURN)
        {
            FinalizeScan("ENTER");
            return;
        }

        if (packet.VKey == VK_TAB)
        {
            FinalizeScan("TAB");
            return;
        }

        // Escape discards the partial scan without sending it.
        if (packet.VKey == VK_ESCAPE)
        {
            _scanBuffer.Clear();
            _flushTimer.Stop();
            return;
        }

        if (packet.VKey == VK_BACK)
        {
            // On an empty buffer the length is left alone, but the idle timer still restarts.
            if (_scanBuffer.Length > 0) _scanBuffer.Length--;
            RestartFlushTimer();
            return;
        }

        string layoutMode = GetScannerLayoutMode();
        // The fixed layout table is tried first; only when it returns null is the key translated
        // by ToUnicodeEx with the layout for the mode.
        string? fixedText = RawInput.TranslateFixedLayout(packet.VKey, _keyState, layoutMode);
        if (fixedText != null)
        {
            _scanBuffer.Append(fixedText);
            RestartFlushTimer();
            return;
        }

        StringBuilder output = new(8);
        IntPtr layout = RawInput.GetKeyboardLayoutForMode(layoutMode);
        int result = RawInput.ToUnicodeEx(packet.VKey, packet.MakeCode, _keyState, output, output.Capacity, 0, layout);
        // Only a positive result appends characters, and the loop is also bounded by what was
        // written. Zero or negative results add nothing.
        if (result > 0)
        {
            for (int i = 0; i < result && i < output.Length; i++) _scanBuffer.Append(output[i]);
            RestartFlushTimer();
        }
    }

    private void UpdateToggleState(int vkey)
    {
        if ((RawInput.GetKeyState(vkey) & 0x0001) != 0) _keyState[vkey] |= 0x01;
        else _keyState[vkey] &= unchecked((byte)~0x01);
    }

    private static bool IsModifier(ushort vkey) => vkey is VK_SHIFT or VK_CONTROL or VK_MENU or
        VK_LSHIFT or VK_RSHIFT or VK_LCONTROL or VK_RCONTROL or VK_LMENU or VK_RMENU;

    /// <summary>
    /// Restarting measures idle time from the latest character. Re-reading the interval picks up a
    /// changed setting.
    /// </summary>
    private void RestartFlushTimer()
    {
        _flushTimer.Stop();
        _flushTimer.Interval = Math.Clamp(_settings.IdleFlushMilliseconds, 100, 5000);
        _flushTimer.Start();
    }

    private void FinalizeScan(string suffix)
    {
        _flushTimer.Stop();
        // The timer is stopped first, so an Enter on an empty buffer sends nothing and leaves no
        // pending tick.
        if (_scanBuffer.Length == 0) return;

        string barcode = _scanBuffer.ToString();
        _scanBuffer.Clear();
        _lastScan.Text = barcode;

        string channel = NormalizeChannel(_settings.Channel);
        // A blank client name falls back to the machine name here, so the queued scan always has a
        // sender name.
        string clientName = string.IsNullOrWhiteSpace(_settings.ClientName)
            ? Environment.MachineName
            : _settings.ClientName;

        _client.QueueScan(barcode, suffix, channel, clientName);
        AddLog($"SCAN {barcode} | suffix={suffix} | channel={channel}");
    }

    /// <summary>
    /// Rebuilds the handle map and the combo box, then restores the selection by the saved name.
    /// Clearing the items and re-selecting raise ScannerSelectionChanged, which clears the details
    /// or saves the settings again.
    /// </summary>
    private void RefreshDevices()
    {
        string? selectedName = _settings.ScannerDeviceName;
        IReadOnlyList<RawKeyboardDevice> devices;
        try
        {
            devices = RawInput.EnumerateKeyboards();
        }
        catch (Exception ex)
        {
            AddLog("Device enumeration error: " + ex.Message);
            // On an enumeration error the previous map and list are kept.
            return;
        }

        _devicesByHandle.Clear();
        foreach (RawKeyboardDevice device in devices) _devicesByHandle[device.Handle] = device;

        _scanner.BeginUpdate();
        _scanner.Items.Clear();
        foreach (RawKeyboardDevice device in devices) _scanner.Items.Add(device);
        _scanner.EndUpdate();

        SelectDeviceByName(selectedName);
        if (_scanner.SelectedItem is RawKeyboardDevice selected)
        {
            SetScannerStatus("Выбран: " + selected.DisplayName, Color.FromArgb(22, 163, 74));
            UpdateScannerDeviceDetails(selected);
        }
        else
        {
            // Status text and colour tell apart no keyboard devices at all from devices present
            // but none selected.
            SetScannerStatus(devices.Count == 0 ? "Клавиатурные HID-устройства не найдены" : "Сканер не выбран",
                devices.Count == 0 ? Color.FromArgb(220, 38, 38) : Color.FromArgb(217, 119, 6));
            UpdateScannerDeviceDetails(null);
        }
    }

    private void SelectDeviceByName(string? name)
    {
        // A blank name, or one that matches no item, leaves the current selection as it is.
        if (string.IsNullOrWhiteSpace(name)) return;
        for (int i = 0; i < _scanner.Items.Count; i++)
        {
            if (_scanner.Items[i] is RawKeyboardDevice device && string.Equals(device.DeviceName, name, StringComparison.OrdinalIgnoreCase))
            {
                _scanner.SelectedIndex = i;
                return;
            }
        }
    }

    private void BeginScannerDetection()
    {
        _detecting = true;
        SetScannerStatus("Ожидание: отсканируйте любой код нужным сканером…", Color.FromArgb(37, 99, 235));
        // Focus moves to the read-only device id, so the test scan is not typed into a settings
        // field and its Enter does not press this button again.
        _scannerDeviceId.Focus();
        AddLog("Scanner detection started");
    }

    private void ScannerSelectionChanged()
    {
        // Losing the selection clears only the shown details; the saved device name stays.
        if (_scanner.SelectedItem is not RawKeyboardDevice device)
        {
            UpdateScannerDeviceDetails(null);
            return;
        }
        _settings.ScannerDeviceName = device.DeviceName;
        _settings.Save();
        SetScannerStatus("Выбран: " + device.DisplayName, Color.FromArgb(22, 163, 74));
        UpdateScannerDeviceDetails(device);
    }

    private void UpdateScannerDeviceDetails(RawKeyboardDevice? device)
    {
        _scannerDeviceId.Text = device?.DeviceName ?? "";
        // The copy button is enabled only while a device id is shown.
        _copyScannerDeviceId.Enabled = !string.IsNullOrWhiteSpace(_scannerDeviceId.Text);
    }

    private void CopyScannerDeviceId()
    {
        if (string.IsNullOrWhiteSpace(_scannerDeviceId.Text)) return;
        try
        {
            Clipboard.SetText(_scannerDeviceId.Text);
            AddLog("Идентификатор устройства скопирован в буфер обмена");
        }
        catch (Exception ex)
        {
            AddLog("Clipboard error: " + ex.Message);
        }
    }

    /// <summary>
    /// Any index other than 1 or 2, including -1 for no selection, maps to EN-US.
    /// </summary>
    private string GetScannerLayoutMode() => _scannerLayout.SelectedIndex switch
    {
        1 => "RU-RU",
        2 => "AUTO",
        _ => "EN-US"
    };

    private void SelectScannerLayoutMode()
    {
        // A null setting counts as EN-US and the value is trimmed and upper-cased, so " ru-ru "
        // selects index 1; unknown values select 0.
        _scannerLayout.SelectedIndex = (_settings.ScannerKeyboardLayout ?? "EN-US").Trim().ToUpperInvariant() switch
        {
            "RU-RU" => 1,
            "AUTO" => 2,
            _ => 0
        };
    }

    private void ScannerLayoutChanged()
    {
        // Index -1 is ignored, so no layout is saved while nothing is selected.
        if (_scannerLayout.SelectedIndex < 0) return;
        _settings.ScannerKeyboardLayout = GetScannerLayoutMode();
        _settings.Save();
        AddLog("Раскладка сканера: " + _scannerLayout.Text);
    }

    /// <summary>
    /// Copies every control into _settings and saves before restarting the client, so the restarted
    /// connection uses the new values. A blank client name is stored as the machine name.
    /// </summary>
    private async Task ApplyAsync()
    {
        _settings.ServerHost = _serverHost.Text.Trim();
        _settings.TcpPort = (int)_tcpPort.Value;
        _settings.ApiPort = (int)_apiPort.Value;
        _settings.Channel = NormalizeChannel(_channel.Text);
        _settings.ClientName = string.IsNullOrWhiteSpace(_clientName.Text) ? Environment.MachineName : _clientName.Text.Trim();
        _settings.PairingKey = _pairingKey.Text;
        _settings.InternetUpdateManifestUrl = _internetUpdateUrl.Text.Trim();
        _settings.AutoCheckUpdates = _autoCheckUpdates.Checked;
        _settings.StartWithWindows = _startWithWindows.Checked;
        _settings.MinimizeToTray = _minimizeToTray.Checked;
        if (_scanner.SelectedItem is RawKeyboardDevice device) _settings.ScannerDeviceName = device.DeviceName;
        _settings.ScannerKeyboardLayout = GetScannerLayoutMode();
        _settings.Save();

        try { StartupManager.Apply(_settings.StartWithWindows); }
        catch (Exception ex) { AddLog("Autostart error: " + ex.Message); }

        AddLog("Настройки сохранены");
        await _client.RestartAsync(_settings);
        _ui?.Show("home", "Главная");
    }

    private async Task CheckUpdatesAsync(bool promptInstall)
    {
        _updateStatus.Text = "Проверка обновлений…";
        try
        {
            // Manifest locations come from the current text in the controls, so host, port and URL
            // edits are used even before they are applied.
            Uri lan = UpdateManager.BuildLanManifestUri(_serverHost.Text.Trim(), (int)_apiPort.Value);
            Uri? internet = UpdateManager.ParseInternetManifestUri(_internetUpdateUrl.Text);
            UpdateCheckResult result = await UpdateManager.CheckAsync(lan, internet, CancellationToken.None);
            _availableUpdate = result.Selected;
            _updateStatus.Text = result.Summary;

            // Without a prompt, or with no update selected, only the status text changes.
            if (!promptInstall || _availableUpdate == null) return;
            DialogResult answer = MessageBox.Show(this,
                $"Установить Scan Repeater Sender {_availableUpdate.Version}?\nИсточник: {_availableUpdate.Source}",
                "Обновление Scan Repeater", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            _updateStatus.Text = $"Скачивание {_availableUpdate.Version} ({_availableUpdate.Source})…";
            // The apply step is launched only after DownloadAndVerifyAsync returns a path; any
            // failure in it goes to the catch below.
            string packagePath = await UpdateManager.DownloadAndVerifyAsync(_availableUpdate, CancellationToken.None);
            _updateStatus.Text = "SHA-256 проверен. Перезапуск…";
            UpdateManager.LaunchApply(packagePath);
            // Marks the close as a real exit so FormClosing does not hide to the tray. Close is
            // posted so it runs after this handler. The settings dialog that runs the check is
            // hidden first; under Mono its modal loop keeps this form disabled, and so deaf to
            // Close, until the loop has ended.
            _exitRequested = true;
            _ui?.Show("home", "Главная");
            if (Enabled) BeginInvoke(Close);
            else EnabledChanged += (_, _) => BeginInvoke(Close);
        }
        catch (Exception ex)
        {
            _updateStatus.Text = "Ошибка обновления: " + ex.Message;
            AddLog("Update error: " + ex.Message);
        }
    }

    /// <summary>
    /// Colour comes from substrings of the lower-cased text. For example "Error: timeout" contains
    /// "error" and gets the second colour; text matching no group gets the third.
    /// </summary>
    private void SetConnectionStatus(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => SetConnectionStatus(text));
            return;
        }
        _connectionStatus.Text = text;
        string normalized = text.ToLowerInvariant();
        _connectionStatus.ForeColor = normalized.Contains("подключ") || normalized.Contains("connected")
            ? Color.FromArgb(22, 163, 74)
            : normalized.Contains("ошиб") || normalized.Contains("error") || normalized.Contains("нет соедин")
                ? Color.FromArgb(220, 38, 38)
                : Color.FromArgb(217, 119, 6);
    }

    private void SetScannerStatus(string text, Color color)
    {
        _scannerStatus.Text = text;
        _scannerStatus.ForeColor = color;
    }

    /// <summary>
    /// Newest entries go on top. Past 1000 entries the oldest are removed from the bottom, and
    /// every entry is also written to AppLog.
    /// </summary>
    private void AddLog(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(() => AddLog(text));
            return;
        }
        AppLog.Write(text);
        _log.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {text}");
        while (_log.Items.Count > 1000) _log.Items.RemoveAt(_log.Items.Count - 1);
    }

    /// <summary>
    /// Uses the same rule as PairingKey's channel normalization: blank becomes MAIN, otherwise
    /// trimmed and upper-cased, so " main " gives MAIN.
    /// </summary>
    private static string NormalizeChannel(string? channel) => string.IsNullOrWhiteSpace(channel)
        ? "MAIN"
        : channel.Trim().ToUpperInvariant();

    /// <summary>
    /// The icon starts hidden and is shown by StartInTray, by minimizing with tray mode on, and by
    /// a user close.
    /// </summary>
    private void ConfigureTray()
    {
        ContextMenuStrip menu = new();
        menu.Items.Add("Открыть", null, (_, _) => RestoreFromTray());
        menu.Items.Add("Выход", null, (_, _) => RequestExit());
        _trayIcon.Icon = Icon ?? SystemIcons.Application;
        _trayIcon.Text = "Scan Repeater Sender";
        _trayIcon.ContextMenuStrip = menu;
        _trayIcon.Visible = false;
        _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
    }

    private void MainForm_Resize(object? sender, EventArgs e)
    {
        // Reads the checkbox, not the saved setting, so an unapplied tick already takes effect.
        if (WindowState == FormWindowState.Minimized && _minimizeToTray.Checked)
        {
            Hide();
            _trayIcon.Visible = true;
        }
    }

    private void RestoreFromTray()
    {
        // Shown before the taskbar flag is set, as Program's activation does: under Mono a hidden
        // minimized form whose handle the flag recreated stayed blank or unmapped.
        Show();
        WindowState = FormWindowState.Normal;
        ShowInTaskbar = true;
        Activate();
        _trayIcon.Visible = false;
    }

    /// <summary>
    /// Sets the flag before Close so FormClosing lets the close go through.
    /// </summary>
    private void RequestExit()
    {
        _exitRequested = true;
        Close();
    }

    private async void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // A user close without an exit request is cancelled and the form goes to the tray. Other
        // close reasons, or a requested exit, fall through to shutdown.
        if (e.CloseReason == CloseReason.UserClosing && !_exitRequested)
        {
            e.Cancel = true;
            ShowInTaskbar = false;
            Hide();
            _trayIcon.Visible = true;
            return;
        }

        // Stopping the timer first prevents a late tick from queuing a scan while the client is
        // being disposed.
        _flushTimer.Stop();
        try
        {
            _settings.ServerHost = _serverHost.Text.Trim();
            _settings.TcpPort = (int)_tcpPort.Value;
            _settings.ApiPort = (int)_apiPort.Value;
            _settings.Channel = NormalizeChannel(_channel.Text);
            // Unlike ApplyAsync, a blank client name is saved as blank here; FinalizeScan still
            // falls back to the machine name.
            _settings.ClientName = _clientName.Text.Trim();
            _settings.PairingKey = _pairingKey.Text;
            _settings.InternetUpdateManifestUrl = _internetUpdateUrl.Text.Trim();
            _settings.AutoCheckUpdates = _autoCheckUpdates.Checked;
            _settings.StartWithWindows = _startWithWindows.Checked;
            _settings.MinimizeToTray = _minimizeToTray.Checked;
            if (_scanner.SelectedItem is RawKeyboardDevice device) _settings.ScannerDeviceName = device.DeviceName;
            _settings.ScannerKeyboardLayout = GetScannerLayoutMode();
            _settings.Save();
        }
        catch { }
        try { StartupManager.Apply(_settings.StartWithWindows); } catch { }

        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        // The client is disposed last, after the settings are saved and the tray icon is removed.
        await _client.DisposeAsync();
    }

    /// <summary>
    /// Read-only boxes get a different background so they look non-editable.
    /// </summary>
    private static TextBox TextBox(int width, bool password = false, bool readOnly = false) => new()
    {
        Width = width,
        BorderStyle = BorderStyle.FixedSingle,
        UseSystemPasswordChar = password,
        ReadOnly = readOnly,
        BackColor = readOnly ? Color.FromArgb(248, 250, 252) : Color.White
    };

    /// <summary>
    /// The 1..65535 range here is the same one LoadSettingsIntoControls clamps stored ports to.
    /// </summary>
    private static NumericUpDown PortBox(int value) => new()
    {
        Minimum = 1,
        Maximum = 65535,
        Value = value,
        Width = 120,
        BorderStyle = BorderStyle.FixedSingle
    };

    private static CheckBox Check(string text) => new() { Text = text, AutoSize = true };

    private static Label Status(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = Color.FromArgb(100, 116, 139)
    };

    private static Button ActionButton(string text, bool enabled = true) => new()
    {
        Text = text,
        AutoSize = true,
        Enabled = enabled,
        FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(226, 232, 240),
        ForeColor = Color.FromArgb(15, 23, 42),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0 }
    };
}
