/*
 * Builds the sender's WinForms interface around controls that the caller creates and keeps. The
 * given form is cleared and refilled with a compact connection panel, and a separate five-tab
 * settings dialog is built once and reused. Build is the only way in: it styles the window, fills
 * the main form, then creates the dialog, so the dialog exists before any Settings click reaches
 * OpenSettings. The caller's async callbacks are wired straight to buttons, and the connect
 * callback also serves as the dialog's Save action. The Close button hides the main form rather
 * than closing it.
 */
using System.Drawing;

namespace ScanRepeater.Sender;

internal sealed class SenderUi
{
    /// <summary>
    /// Shared palette. WindowBack is applied to the main form, its layout panel, the settings
    /// dialog and its footer, so their edges blend together.
    /// </summary>
    private static readonly Color WindowBack = Color.FromArgb(246, 247, 249);
    private static readonly Color Accent = Color.FromArgb(0, 120, 215);
    private static readonly Color Text = Color.FromArgb(32, 32, 32);
    private static readonly Color Muted = Color.FromArgb(100, 100, 100);

    private readonly Form _form;
    /// <summary>
    /// Null until BuildSettings runs at the end of Build. It is then set once and reused, because
    /// closing the dialog only hides it.
    /// </summary>
    private Form? _settingsForm;

    /// <summary>
    /// Private, so every instance comes from Build, which fixes the order in which the window parts
    /// are set up.
    /// </summary>
    private SenderUi(Form form) => _form = form;

    /// <summary>
    /// The passed controls are only styled, resized and placed here. Their values, events and
    /// lifetime stay with the caller. The connect callback is handed to BuildSettings as its save
    /// action.
    /// </summary>
    internal static SenderUi Build(
        Form form,
        TextBox serverHost,
        NumericUpDown tcpPort,
        NumericUpDown apiPort,
        TextBox channel,
        TextBox clientName,
        TextBox pairingKey,
        TextBox updateUrl,
        CheckBox autoUpdates,
        CheckBox startWindows,
        CheckBox minimizeTray,
        ComboBox scanner,
        ComboBox scannerLayout,
        TextBox scannerDeviceId,
        Button copyDeviceId,
        Button refreshDevices,
        Button detectScanner,
        Label connectionStatus,
        Label scannerStatus,
        Label lastScan,
        Label updateStatus,
        ListBox log,
        Func<Task> connect,
        Func<Task> disconnect,
        Func<Task> checkUpdates)
    {
        var ui = new SenderUi(form);
        ui.ConfigureWindow();
        ui.BuildMain(channel, pairingKey, connectionStatus, connect, disconnect);
        ui.BuildSettings(serverHost, tcpPort, apiPort, clientName, updateUrl, autoUpdates, startWindows,
            minimizeTray, scanner, scannerLayout, scannerDeviceId, copyDeviceId, refreshDevices, detectScanner,
            scannerStatus, lastScan, updateStatus, log, connect, checkUpdates);
        return ui;
    }

    /// <summary>
    /// Only the key "home", compared case-insensitively, does anything: it hides the settings
    /// dialog if it has been built. The title and any other key are ignored.
    /// </summary>
    internal void Show(string key, string title)
    {
        if (key.Equals("home", StringComparison.OrdinalIgnoreCase)) _settingsForm?.Hide();
    }

    private void ConfigureWindow()
    {
        _form.Text = "Scan Repeater Sender";
        _form.StartPosition = FormStartPosition.CenterScreen;
        _form.BackColor = WindowBack;
        _form.Font = new Font("Segoe UI", 10F);
        _form.AutoScaleMode = AutoScaleMode.Dpi;
        _form.FormBorderStyle = FormBorderStyle.FixedSingle;
        _form.MaximizeBox = false;
        _form.ClientSize = new Size(420, 520);
        // If the executable's icon cannot be extracted, the error is swallowed and the form keeps
        // its default icon. BuildMain reads this icon for its logo, so this method must run first.
        try { _form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }
    }

    private void BuildMain(TextBox channel, TextBox password, Label status, Func<Task> connect,
        Func<Task> disconnect)
    {
        // Removes whatever the form held before, so this layout is the form's only content.
        _form.Controls.Clear();
        var main = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = WindowBack,
            Padding = new Padding(24, 16, 24, 18),
            ColumnCount = 1,
            RowCount = 11
        };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Ten fixed rows total 418 px, and the padding adds 34 more. Row 8 is the only percent
        // row, so it takes the remainder: at a 520 px client height that is about 68 px. This
        // keeps the bottom buttons and version line pinned to the bottom.
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 84));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));

        var title = new Label
        {
            Text = "Отправитель", AutoSize = true,
            Font = new Font("Segoe UI Semibold", 16F), ForeColor = Text,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0)
        };
        main.Controls.Add(title, 0, 0);

        var logo = new PictureBox
        {
            Size = new Size(72, 72), SizeMode = PictureBoxSizeMode.Zoom,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0)
        };
        // Falls back to the system application icon when the form has none. Any conversion error
        // leaves the picture empty.
        try { logo.Image = (_form.Icon ?? SystemIcons.Application).ToBitmap(); }
        catch { }
        main.Controls.Add(logo, 0, 1);

        var connectionTitle = new Label
        {
            Text = "Соединение", AutoSize = true,
            Font = new Font("Segoe UI Semibold", 13F), ForeColor = Text,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0)
        };
        main.Controls.Add(connectionTitle, 0, 2);

        // The status label fills its fixed 28 px row, so longer status text is clipped rather than
        // resizing the layout.
        status.AutoSize = false;
        status.Dock = DockStyle.Fill;
        status.Font = new Font("Segoe UI Semibold", 9.5F);
        status.TextAlign = ContentAlignment.MiddleLeft;
        status.Margin = new Padding(0);
        main.Controls.Add(status, 0, 3);

        channel.Width = 260;
        channel.Font = new Font("Segoe UI", 11F);
        channel.Margin = new Padding(0);
        main.Controls.Add(FieldRow("Канал:", channel), 0, 4);

        // Narrower than the 260 px channel box, which leaves room for the "show" checkbox on the
        // same row.
        password.Width = 188;
        password.Font = new Font("Segoe UI", 11F);
        password.Margin = new Padding(0);
        var passwordRow = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        passwordRow.Controls.Add(password);
        var showPassword = new CheckBox
        {
            Text = "Показать",
            AutoSize = true,
            Margin = new Padding(10, 4, 0, 0),
            Font = new Font("Segoe UI", 9F)
        };
        // A checked box unmasks the password. Until the first toggle, masking is whatever the
        // caller set on the box.
        showPassword.CheckedChanged += (_, _) => password.UseSystemPasswordChar = !showPassword.Checked;
        passwordRow.Controls.Add(showPassword);
        main.Controls.Add(FieldRow("Пароль:", passwordRow), 0, 5);

        var connectButton = PrimaryButton("Подключить");
        connectButton.Dock = DockStyle.Fill;
        // The 82 px left margin matches FieldRow's label column, so the button lines up with the
        // input fields above it.
        connectButton.Margin = new Padding(82, 6, 0, 5);
        connectButton.Click += async (_, _) =>
        {
            // Disabled while connect runs, so repeated clicks cannot start overlapping connects.
            // The finally block re-enables it even when connect throws, and the exception still
            // leaves the handler.
            connectButton.Enabled = false;
            try { await connect(); } finally { connectButton.Enabled = true; }
        };
        main.Controls.Add(connectButton, 0, 6);

        var disconnectButton = new Button { Text = "Разъединить", AutoSize = true };
        disconnectButton.FlatStyle = FlatStyle.Flat;
        disconnectButton.BackColor = Color.Transparent;
        disconnectButton.ForeColor = Text;
        disconnectButton.Cursor = Cursors.Hand;
        disconnectButton.Anchor = AnchorStyles.Top;
        disconnectButton.Margin = new Padding(82, 0, 0, 0);
        disconnectButton.Font = new Font("Segoe UI", 9.5F);
        disconnectButton.FlatAppearance.BorderSize = 0;
        // Unlike connect, this button stays enabled while disconnect is running.
        disconnectButton.Click += async (_, _) => await disconnect();
        main.Controls.Add(disconnectButton, 0, 7);

        // Empty filler for the percent row.
        main.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 8);

        var buttons = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var settings = SecondaryButton("Настройки");
        settings.Width = 120; settings.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        settings.Click += (_, _) => OpenSettings();
        var close = SecondaryButton("Закрыть");
        close.Width = 100; close.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        close.Click += (_, _) => HideToTray();
        buttons.Controls.Add(settings, 0, 0);
        buttons.Controls.Add(close, 1, 0);
        main.Controls.Add(buttons, 0, 9);

        var version = new Label
        {
            Text = "Scan Repeater Sender  •  v" + UpdateManager.CurrentVersion,
            AutoSize = true, ForeColor = Color.FromArgb(145, 145, 145), Font = new Font("Segoe UI", 8F),
            Anchor = AnchorStyles.None,
            Margin = new Padding(0)
        };
        main.Controls.Add(version, 0, 10);
        _form.Controls.Add(main);
    }

    /// <summary>
    /// Reads a non-public instance field named "_trayIcon" through reflection. GetField only finds
    /// it if the field is declared on the form's own runtime class. When it is missing or is not a
    /// NotifyIcon, nothing is shown in the tray, any reflection error is swallowed, and the form is
    /// hidden regardless.
    /// </summary>
    private void HideToTray()
    {
        try
        {
            var tray = _form.GetType().GetField("_trayIcon",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(_form) as NotifyIcon;
            if (tray != null) tray.Visible = true;
        }
        catch { }
        _form.Hide();
    }

    /// <summary>
    /// The dialog is built hidden and kept in _settingsForm. The save parameter receives Build's
    /// connect callback, so saving reconnects using the edited fields.
    /// </summary>
    private void BuildSettings(TextBox host, NumericUpDown tcp, NumericUpDown api, TextBox name, TextBox url,
        CheckBox autoUpdates, CheckBox startup, CheckBox tray, ComboBox scanner, ComboBox scannerLayout,
        TextBox id, Button copy, Button refresh, Button detect, Label scannerStatus, Label lastScan,
        Label updateStatus, ListBox log, Func<Task> save, Func<Task> checkUpdates)
    {
        var settings = new Form
        {
            Text = "Настройки — Scan Repeater Sender",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(760, 570),
            MinimumSize = new Size(720, 540),
            Font = new Font("Segoe UI", 10F),
            BackColor = WindowBack,
            ShowInTaskbar = false,
            MaximizeBox = false
        };
        try { settings.Icon = _form.Icon; } catch { }

        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 6) };
        tabs.TabPages.Add(ConnectionTab(host, tcp, api, name));
        tabs.TabPages.Add(ScannerTab(scanner, scannerLayout, id, copy, refresh, detect, scannerStatus,
            lastScan));
        tabs.TabPages.Add(BehaviorTab(startup, tray, autoUpdates));
        tabs.TabPages.Add(UpdatesTab(url, updateStatus, checkUpdates));
        tabs.TabPages.Add(LogTab(log));

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, Padding = new Padding(12, 10, 12, 8),
            BackColor = WindowBack };
        var saveButton = PrimaryButton("Сохранить");
        saveButton.Width = 130; saveButton.Dock = DockStyle.Right;
        saveButton.Click += async (_, _) =>
        {
            saveButton.Enabled = false;
            // The dialog hides only if save completes. If save throws, the dialog stays open and
            // the button is re-enabled.
            try { await save(); settings.Hide(); }
            finally { saveButton.Enabled = true; }
        };
        var close = SecondaryButton("Закрыть"); close.Width = 110; close.Dock = DockStyle.Right;
        close.Margin = new Padding(0, 0, 10, 0); close.Click += (_, _) => settings.Hide();
        footer.Controls.Add(saveButton);
        footer.Controls.Add(close);
        // The tabs are added before the footer. Docking lays out later-added controls first, so
        // the footer reserves its bottom strip before the tabs fill the rest.
        settings.Controls.Add(tabs);
        settings.Controls.Add(footer);
        // A user close is turned into a hide so this single instance survives. Other close
        // reasons, such as shutdown or the owner closing, proceed normally, and so does the close
        // that ends the modal loop of the hidden dialog: under Mono it enables the owner again
        // only when it carries a DialogResult.
        settings.FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing && settings.Visible)
            {
                e.Cancel = true;
                settings.Hide();
            }
            else if (settings.Modal) settings.DialogResult = DialogResult.Cancel;
        };
        _settingsForm = settings;
    }

    private void OpenSettings()
    {
        if (_settingsForm == null) return;
        // Runs modally with the main form as owner, returning once the dialog hides. Because the
        // same form is reused, tab selection and field contents persist between openings.
        _settingsForm.ShowDialog(_form);
    }

    private static TabPage ConnectionTab(TextBox serverHost, NumericUpDown tcpPort, NumericUpDown apiPort,
        TextBox clientName)
    {
        var page = Tab("Подключение");
        var table = SettingsTable();
        AddRow(table, "Сервер", serverHost);
        AddRow(table, "TCP порт", tcpPort);
        AddRow(table, "HTTP API порт", apiPort);
        AddRow(table, "Имя Sender", clientName);
        page.Controls.Add(table);
        return page;
    }

    private static TabPage ScannerTab(ComboBox scanner, ComboBox layout, TextBox id, Button copy, Button refresh,
        Button detect, Label status, Label lastScan)
    {
        var page = Tab("Сканер");
        var table = SettingsTable();
        // The 390 px combo box plus the two buttons may exceed the value column's width. Wrapping
        // lets the buttons drop to a second line instead of being clipped.
        scanner.Width = 390;
        var scannerRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        scannerRow.Controls.Add(scanner); scannerRow.Controls.Add(refresh); scannerRow.Controls.Add(detect);
        AddRow(table, "Устройство", scannerRow);
        AddRow(table, "Раскладка", layout);
        id.Width = 430;
        var deviceRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        deviceRow.Controls.Add(id); deviceRow.Controls.Add(copy);
        AddRow(table, "Идентификатор", deviceRow);
        AddRow(table, "Статус", status);
        AddRow(table, "Последний код", lastScan);
        page.Controls.Add(table);
        return page;
    }

    private static TabPage BehaviorTab(CheckBox startup, CheckBox tray, CheckBox autoUpdates)
    {
        var page = Tab("Поведение");
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24),
            FlowDirection = FlowDirection.TopDown, WrapContents = false };
        startup.Margin = new Padding(0, 0, 0, 14); tray.Margin = new Padding(0, 0, 0, 14);
        autoUpdates.Margin = new Padding(0, 0, 0, 14);
        panel.Controls.Add(startup); panel.Controls.Add(tray); panel.Controls.Add(autoUpdates);
        page.Controls.Add(panel);
        return page;
    }

    private static TabPage UpdatesTab(TextBox url, Label status, Func<Task> checkUpdates)
    {
        var page = Tab("Обновления");
        var table = SettingsTable();
        url.Width = 500;
        AddRow(table, "Manifest URL", url);
        AddRow(table, "Версия", status);
        var check = SecondaryButton("Проверить обновления");
        check.Click += async (_, _) => await checkUpdates();
        // An empty label keeps the button in the value column, aligned with the fields above it.
        AddRow(table, "", check);
        page.Controls.Add(table);
        return page;
    }

    private static TabPage LogTab(ListBox log)
    {
        var page = Tab("Журнал");
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        var clear = SecondaryButton("Очистить");
        clear.Dock = DockStyle.Top; clear.Height = 34;
        // Empties only the displayed list. Nothing else is cleared.
        clear.Click += (_, _) => log.Items.Clear();
        log.Dock = DockStyle.Fill;
        log.Font = new Font("Consolas", 9F);
        // The log is added before the button for the same docking reason as the settings footer:
        // the Top button is placed first and the list fills what remains.
        panel.Controls.Add(log);
        panel.Controls.Add(clear);
        page.Controls.Add(panel);
        return page;
    }

    private static TabPage Tab(string text) => new(text)
    {
        BackColor = Color.White, Padding = new Padding(8)
    };

    private static TableLayoutPanel SettingsTable()
    {
        // RowCount starts at zero and grows through AddRow. AutoSize with a Top dock lets the
        // table take only the height its rows need. The label column is fixed at 145 px.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(20), ColumnCount = 2,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return table;
    }

    private static void AddRow(TableLayoutPanel table, string label, Control control)
    {
        // Takes the current count as the new row index, then increments it. ConnectionTab's four
        // calls, for example, fill rows 0 to 3. Each row gets its own auto-size style.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        table.Controls.Add(new Label
        {
            Text = label, AutoSize = true, ForeColor = Muted, Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 8, 12, 16)
        }, 0, row);
        // Overwrites any anchor and margin the caller had set on the control.
        control.Anchor = AnchorStyles.Left;
        control.Margin = new Padding(0, 2, 0, 12);
        table.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Two-column row for the main form: an 82 px label column and a value column that takes the
    /// remaining width.
    /// </summary>
    private static Control FieldRow(string label, Control field)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            Font = new Font("Segoe UI Semibold", 10F),
            ForeColor = Text,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0)
        }, 0, 0);
        // Left-anchored rather than stretched, so the field keeps the width the caller gave it.
        field.Anchor = AnchorStyles.Left;
        table.Controls.Add(field, 1, 0);
        return table;
    }

    /// <summary>
    /// Primary buttons are 36 px tall with a 2 px accent border. Secondary buttons are 34 px with a
    /// 1 px grey border.
    /// </summary>
    private static Button PrimaryButton(string text)
    {
        var button = new Button { Text = text, Height = 36 };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.White;
        button.ForeColor = Text;
        button.Font = new Font("Segoe UI Semibold", 11F);
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderColor = Accent;
        button.FlatAppearance.BorderSize = 2;
        return button;
    }

    private static Button SecondaryButton(string text)
    {
        var button = new Button { Text = text, Height = 34 };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.White;
        button.ForeColor = Text;
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderColor = Color.FromArgb(205, 205, 205);
        button.FlatAppearance.BorderSize = 1;
        return button;
    }
}
