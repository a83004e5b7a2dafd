using ScanRepeater.Common;

namespace ScanRepeater.Sender;

internal static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Update and install switches are handled and exit before the single-instance guard or any
        // UI.
        if (UpdateBootstrap.TryHandle(args))
            return 0;
        if (ScanRepeater.Installation.SelfInstaller.TryHandle(args))
            return 0;

        ScanRepeater.Common.UserDataLayout.EnsureMigrated();

        // The layout self-test runs before the guard, so it works while a sender is already
        // running.
        if (args.Length > 0 && string.Equals(args[0], "--self-test-layout", StringComparison.OrdinalIgnoreCase))
            return LayoutSelfTest.Run(args.Length > 1 ? args[1] : null);

        using var single = SingleInstanceGuard.Create("RenreVik.ScanRepeater.Sender");
        if (!single.IsPrimary)
        {
            // A second launch only asks the running instance to show itself.
            _ = single.NotifyPrimary();
            return 0;
        }

        var startup = args.Any(a => string.Equals(a, "--startup", StringComparison.OrdinalIgnoreCase));

        ApplicationConfiguration.Initialize();
        var form = new MainForm();
        // Put in the tray before the handle exists: a hidden form minimized after that gets its
        // window shown, blank, under Mono.
        if (startup) form.StartInTray();
        // Reading Handle creates the window handle before the runtime and activation listener
        // start, even when the form stays hidden in the tray.
        _ = form.Handle;
        form.StartRuntime();
        single.StartActivationListener(form, ShowFromActivation);
        if (startup)
        {
            // A bare context keeps the form hidden, and closing the form still ends the message
            // loop.
            var context = new ApplicationContext();
            form.FormClosed += (_, _) => context.ExitThread();
            Application.Run(context);
        }
        else
        {
            Application.Run(form);
        }
        return 0;

        void ShowFromActivation()
        {
            if (!form.Visible) form.Show();
            if (form.WindowState == FormWindowState.Minimized)
                form.WindowState = FormWindowState.Normal;
            form.ShowInTaskbar = true;
            form.BringToFront();
            form.Activate();
        }
    }
}
