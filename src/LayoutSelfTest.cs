using System.Text;

namespace ScanRepeater.Sender;

/// <summary>
/// --self-test-layout [EN-US|RU-RU]: compares every key of RawInput's fixed tables, without and
/// with Shift, against what the system's layout for that mode gives.
/// </summary>
internal static class LayoutSelfTest
{
    private static readonly string[] Modes = ["EN-US", "RU-RU"];

    /// <summary>
    /// Returns 0 when every checked key agrees, 1 on any mismatch, and 2 for an unknown mode. A
    /// null mode checks both modes.
    /// </summary>
    public static int Run(string? mode)
    {
        string[] modes = Modes;
        if (mode != null)
        {
            // Trimmed and upper-cased, so " ru-ru " selects RU-RU.
            string normalized = mode.Trim().ToUpperInvariant();
            if (!Modes.Contains(normalized))
            {
                Console.WriteLine($"Unknown layout mode: {mode} (expected EN-US or RU-RU)");
                return 2;
            }
            modes = [normalized];
        }

        bool allAgree = true;
        foreach (string layoutMode in modes)
        {
            IntPtr layout = RawInput.GetKeyboardLayoutForMode(layoutMode);
            int checkedKeys = 0, mismatches = 0;
            for (int vkey = 0; vkey < 256; vkey++)
            {
                foreach (bool shift in new[] { false, true })
                {
                    var keyState = new byte[256];
                    // The 0x80 bit marks a key as down. Shift (0x10) and left Shift (0xA0) are
                    // both set.
                    if (shift) keyState[0x10] = keyState[0xA0] = 0x80;
                    string? expected = RawInput.TranslateFixedLayout((ushort)vkey, keyState, layoutMode);
                    // Keys without fixed text, such as Enter, are skipped and are not counted.
                    if (expected == null) continue;
                    checkedKeys++;
                    var output = new StringBuilder(8);
                    int count = RawInput.ToUnicodeEx((uint)vkey, 0, keyState, output, output.Capacity, 0, layout);
                    // ToUnicodeEx gives 0 or a negative count when it produces no character. Both
                    // cases compare as "".
                    string actual = count > 0 ? output.ToString(0, Math.Min(count, output.Length)) : "";
                    if (actual == expected) continue;
                    mismatches++;
                    Console.WriteLine($"{layoutMode} key 0x{vkey:X2} shift={(shift ? "on" : "off")}: fixed \"{expected}\", system \"{actual}\"");
                }
            }
            Console.WriteLine($"{layoutMode}: {checkedKeys} keys checked, {mismatches} mismatches");
            allAgree &= mismatches == 0;
        }
        return allAgree ? 0 : 1;
    }
}
