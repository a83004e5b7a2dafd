using System.Runtime.InteropServices;
using System.Text;

namespace ScanRepeater.Sender;

/// <summary>
/// DeviceHandle identifies which physical keyboard produced the key.
/// </summary>
internal readonly record struct RawKeyboardPacket(IntPtr DeviceHandle, ushort VKey, ushort MakeCode, ushort Flags, uint Message)
{
    /// <summary>
    /// A set break flag marks a key release.
    /// </summary>
    public bool IsBreak => (Flags & RawInput.RI_KEY_BREAK) != 0;
}

internal sealed record RawKeyboardDevice(IntPtr Handle, string DeviceName, string DisplayName)
{
    public override string ToString() => DisplayName;
}

internal static class RawInput
{
    public const int WM_INPUT = 0x00FF;
    public const ushort HID_USAGE_PAGE_GENERIC = 0x0001;
    public const ushort HID_USAGE_GENERIC_KEYBOARD = 0x0006;
    /// <summary>
    /// Delivers input to the target window even when it is not in the foreground.
    /// </summary>
    public const uint RIDEV_INPUTSINK = 0x00000100;
    public const uint RID_INPUT = 0x10000003;
    public const uint RIDI_DEVICENAME = 0x20000007;
    public const uint RIM_TYPEKEYBOARD = 1;
    public const ushort RI_KEY_BREAK = 0x0001;
    /// <summary>
    /// Loaded once and cached. Zero means not loaded or failed, so a failed load is retried on the
    /// next call.
    /// </summary>
    private static IntPtr _englishLayout;
    private static IntPtr _russianLayout;

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public IntPtr hwndTarget;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICELIST
    {
        public IntPtr hDevice;
        public uint dwType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr wParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWKEYBOARD
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices([In] RAWINPUTDEVICE[] pRawInputDevices, uint uiNumDevices, uint cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputData(IntPtr hRawInput, uint uiCommand, IntPtr pData, ref uint pcbSize, uint cbSizeHeader);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList(IntPtr pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetRawInputDeviceList([Out] RAWINPUTDEVICELIST[] pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint uiCommand, StringBuilder? pData, ref uint pcbSize);

    [DllImport("user32.dll")]
    public static extern short GetKeyState(int nVirtKey);

    [DllImport("user32.dll")]
    public static extern IntPtr GetKeyboardLayout(uint idThread);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState, [Out] StringBuilder pwszBuff, int cchBuff, uint wFlags, IntPtr dwhkl);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadKeyboardLayout(string pwszKLID, uint Flags);

    /// <summary>
    /// Mode is trimmed and case-insensitive. Null and any unknown value mean EN-US, and AUTO uses
    /// the calling thread's current layout.
    /// </summary>
    public static IntPtr GetKeyboardLayoutForMode(string? mode)
    {
        var normalized = (mode ?? "EN-US").Trim().ToUpperInvariant();
        if (normalized == "AUTO")
            return GetKeyboardLayout(0);
        if (normalized == "RU-RU")
        {
            if (_russianLayout == IntPtr.Zero)
                _russianLayout = LoadKeyboardLayout("00000419", 0);
            // Falls back to the thread's current layout if loading failed.
            return _russianLayout == IntPtr.Zero ? GetKeyboardLayout(0) : _russianLayout;
        }
        if (_englishLayout == IntPtr.Zero)
            _englishLayout = LoadKeyboardLayout("00000409", 0);
        return _englishLayout == IntPtr.Zero ? GetKeyboardLayout(0) : _englishLayout;
    }

    /// <summary>
    /// Returns null for AUTO, leaving translation to the caller, and for any key outside the fixed
    /// tables.
    /// </summary>
    public static string? TranslateFixedLayout(ushort vkey, byte[] keyState, string? mode)
    {
        var normalized = (mode ?? "EN-US").Trim().ToUpperInvariant();
        if (normalized == "AUTO")
            return null;

        // Checks the generic and the left/right Shift entries, since any of them may carry the
        // down state.
        var shift = IsDown(keyState, 0x10) || IsDown(keyState, 0xA0) || IsDown(keyState, 0xA1);
        var caps = false; // Caps Lock must not affect barcode data.
        return normalized == "RU-RU"
            ? TranslateRussian(vkey, shift, caps)
            : TranslateEnglishUs(vkey, shift, caps);
    }

    /// <summary>
    /// The high bit of a key-state byte means down. Indices outside the array count as up.
    /// </summary>
    private static bool IsDown(byte[] state, int key) => key >= 0 && key < state.Length && (state[key] & 0x80) != 0;

    private static string? TranslateEnglishUs(ushort vkey, bool shift, bool caps)
    {
        // Virtual-key codes 0x41..0x5A are A..Z. For example, 0x43 gives "c", or "C" with Shift.
        if (vkey is >= 0x41 and <= 0x5A)
        {
            var c = (char)('a' + (vkey - 0x41));
            if (shift ^ caps) c = char.ToUpperInvariant(c);
            return c.ToString();
        }
        if (vkey is >= 0x30 and <= 0x39)
        {
            var index = vkey - 0x30;
            // Shifted digits follow the US top row, so 0x32 with Shift gives "@".
            return (shift ? ")!@#$%^&*("[index] : "0123456789"[index]).ToString();
        }
        // Numpad digits ignore Shift.
        if (vkey is >= 0x60 and <= 0x69)
        {
            return ((char)('0' + (vkey - 0x60))).ToString();
        }
        // Any key not listed, including Enter and Tab, yields null.
        return vkey switch
        {
            0x20 => " ",
            0x6A => "*",
            0x6B => "+",
            0x6D => "-",
            0x6E => ".",
            0x6F => "/",
            0xBA => shift ? ":" : ";",
            0xBB => shift ? "+" : "=",
            0xBC => shift ? "<" : ",",
            0xBD => shift ? "_" : "-",
            0xBE => shift ? ">" : ".",
            0xBF => shift ? "?" : "/",
            0xC0 => shift ? "~" : "`",
            0xDB => shift ? "{" : "[",
            0xDC => shift ? "|" : "\\",
            0xDD => shift ? "}" : "]",
            0xDE => shift ? "\"" : "'",
            _ => null
        };
    }

    private static string? TranslateRussian(ushort vkey, bool shift, bool caps)
    {
        // Both strings are in physical key order, so an index maps a Latin key to the Cyrillic
        // letter on it. For example, 0x51 ('Q') is index 0 and gives "й".
        var letters = "QWERTYUIOPASDFGHJKLZXCVBNM";
        var lowerLetters = "йцукенгшщзфывапролдячсмить";
        // Only 0x41..0x5A can match, because letters holds only capitals.
        var index = letters.IndexOf((char)vkey);
        if (index >= 0)
        {
            var c = lowerLetters[index];
            if (shift ^ caps) c = char.ToUpperInvariant(c);
            return c.ToString();
        }
        if (vkey is >= 0x30 and <= 0x39)
        {
            // Shifted digits follow the Russian top row, so Shift+3 gives "№".
            string[] shifted = { ")", "!", "\"", "№", ";", "%", ":", "?", "*", "(" };
            var i = vkey - 0x30;
            return shift ? shifted[i] : ((char)('0' + i)).ToString();
        }
        if (vkey is >= 0x60 and <= 0x69)
        {
            return ((char)('0' + (vkey - 0x60))).ToString();
        }
        // OEM keys give the Cyrillic letters the Russian layout places on them.
        return vkey switch
        {
            0x20 => " ",
            0x6A => "*",
            0x6B => "+",
            0x6D => "-",
            0x6E => ".",
            0x6F => "/",
            0xBA => shift ? "Ж" : "ж",
            0xBB => shift ? "+" : "=",
            0xBC => shift ? "Б" : "б",
            0xBD => shift ? "_" : "-",
            0xBE => shift ? "Ю" : "ю",
            0xBF => shift ? "," : ".",
            0xC0 => shift ? "Ё" : "ё",
            0xDB => shift ? "Х" : "х",
            0xDC => shift ? "/" : "\\",
            0xDD => shift ? "Ъ" : "ъ",
            0xDE => shift ? "Э" : "э",
            _ => null
        };
    }

    /// <summary>
    /// Registers for every keyboard (generic desktop page, keyboard usage). Input arrives at hwnd
    /// as WM_INPUT.
    /// </summary>
    public static void RegisterKeyboardSink(IntPtr hwnd)
    {
        var device = new RAWINPUTDEVICE
        {
            usUsagePage = HID_USAGE_PAGE_GENERIC,
            usUsage = HID_USAGE_GENERIC_KEYBOARD,
            dwFlags = RIDEV_INPUTSINK,
            hwndTarget = hwnd
        };

        // Failure throws Win32Exception carrying the OS error code.
        var ok = RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
        if (!ok)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "RegisterRawInputDevices failed");
    }

    public static IReadOnlyList<RawKeyboardDevice> EnumerateKeyboards()
    {
        uint count = 0;
        var size = (uint)Marshal.SizeOf<RAWINPUTDEVICELIST>();
        // A null buffer only fetches the device count, and uint.MaxValue signals failure.
        if (GetRawInputDeviceList(IntPtr.Zero, ref count, size) == uint.MaxValue)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        if (count == 0)
            return Array.Empty<RawKeyboardDevice>();

        var list = new RAWINPUTDEVICELIST[count];
        // The second call reports how many entries it filled, so the loop uses written rather than
        // count.
        var written = count;
        var result = GetRawInputDeviceList(list, ref written, size);
        if (result == uint.MaxValue)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());

        var devices = new List<RawKeyboardDevice>();
        for (var i = 0; i < written; i++)
        {
            if (list[i].dwType != RIM_TYPEKEYBOARD)
                continue;

            // Devices whose name cannot be read are left out.
            var name = GetDeviceName(list[i].hDevice);
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var friendly = DeviceNames.GetFriendlyName(name);
            devices.Add(new RawKeyboardDevice(list[i].hDevice, name, friendly));
        }

        // Device name breaks ties so the order stays stable when display names repeat.
        return devices.OrderBy(d => d.DisplayName).ThenBy(d => d.DeviceName).ToArray();
    }

    public static RawKeyboardPacket? ReadKeyboardPacket(IntPtr hRawInput)
    {
        uint size = 0;
        var headerSize = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        // A null buffer only returns the size. A size smaller than the header cannot hold a
        // keyboard record.
        if (GetRawInputData(hRawInput, RID_INPUT, IntPtr.Zero, ref size, headerSize) == uint.MaxValue)
            return null;
        if (size < headerSize)
            return null;

        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            var copied = GetRawInputData(hRawInput, RID_INPUT, buffer, ref size, headerSize);
            // Zero or uint.MaxValue copied means no usable data.
            if (copied == uint.MaxValue || copied == 0)
                return null;

            var header = Marshal.PtrToStructure<RAWINPUTHEADER>(buffer);
            if (header.dwType != RIM_TYPEKEYBOARD)
                return null;

            // The RAWKEYBOARD record directly follows the header in the buffer.
            var keyboard = Marshal.PtrToStructure<RAWKEYBOARD>(IntPtr.Add(buffer, Marshal.SizeOf<RAWINPUTHEADER>()));
            return new RawKeyboardPacket(header.hDevice, keyboard.VKey, keyboard.MakeCode, keyboard.Flags, keyboard.Message);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static string GetDeviceName(IntPtr handle)
    {
        uint size = 0;
        // A null builder only returns the needed length in characters. The builder gets one extra
        // slot.
        _ = GetRawInputDeviceInfo(handle, RIDI_DEVICENAME, null, ref size);
        if (size == 0)
            return string.Empty;

        var builder = new StringBuilder((int)size + 1);
        var result = size;
        if (GetRawInputDeviceInfo(handle, RIDI_DEVICENAME, builder, ref result) == uint.MaxValue)
            return string.Empty;

        return builder.ToString();
    }

}
