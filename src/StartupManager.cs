/*
 * Registers or removes this program under the current user's Windows Run key so that it starts at
 * logon with a --startup argument.
 */
using Microsoft.Win32;

namespace ScanRepeater.Sender;

internal static class StartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void Apply(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, true)
            ?? throw new InvalidOperationException("Cannot open Windows startup registry key.");
        if (enabled)
        {
            // Falls back to the WinForms executable path when the process path is null.
            string handlerPath = Environment.ProcessPath ?? Application.ExecutablePath;
            key.SetValue("Scan Repeater Sender", $"\"{handlerPath}\" --startup", RegistryValueKind.String);
            return;
        }
        key.DeleteValue("Scan Repeater Sender", false);
    }
}
