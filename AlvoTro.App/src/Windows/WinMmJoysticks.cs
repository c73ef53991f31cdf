using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using AlvoTro.Core.Bridges;
using Microsoft.Win32;

namespace AlvoTro.App.Windows;

/// <summary>
/// Windows joystick source, read through winmm's joyGetPosEx. Read polls the known devices on every call;
/// the device list itself is refreshed at most every couple of seconds.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WinMmJoysticks : IJoysticks
{
    /// <summary>
    /// Device list refresh interval; button states are read fresh on every call regardless of this.
    /// </summary>
    private static readonly TimeSpan ListEvery = TimeSpan.FromSeconds(2);

    /// <summary>
    /// JOY_RETURNBUTTONS: only the button bitmask is asked for, so the axis fields are left unread.
    /// </summary>
    private const uint ReturnButtons = 0x80;
    private readonly List<(uint Id, int Vendor, int Product, string Name)> _known = new();
    /// <summary>
    /// MinValue makes the first Read list devices before polling anything.
    /// </summary>
    private DateTime _listedAt = DateTime.MinValue;

    public IReadOnlyList<JoystickSnapshot> Read()
    {
        if (DateTime.UtcNow - _listedAt > ListEvery)
        {
            List();
        }

        // Devices that fail to answer now are left out, so the result may be shorter than the
        // known list.
        var result = new List<JoystickSnapshot>(_known.Count);
        foreach (var (id, vendor, product, name) in _known)
        {
            // Size must be set to the struct's marshalled size or winmm rejects the call.
            var info = new JoyInfoEx { Size = (uint)Marshal.SizeOf<JoyInfoEx>(), Flags = ReturnButtons };
            // Zero is JOYERR_NOERROR; a device unplugged since the last listing simply drops out
            // here.
            if (joyGetPosEx(id, ref info) == 0)
            {
                result.Add(new JoystickSnapshot(vendor, product, name, info.Buttons));
            }
        }
        return result;
    }

    private void List()
    {
        // Stamped before listing, so a slow or failing enumeration still waits the full interval
        // before retrying.
        _listedAt = DateTime.UtcNow;
        _known.Clear();
        // joyGetNumDevs gives the number of slots the driver supports, not how many are connected,
        // so each id is probed.
        var count = joyGetNumDevs();
        for (uint id = 0; id < count; id++)
        {
            var info = new JoyInfoEx { Size = (uint)Marshal.SizeOf<JoyInfoEx>(), Flags = ReturnButtons };
            // A slot is kept only if it both answers a position read and reports capabilities.
            if (joyGetPosEx(id, ref info) != 0 || joyGetDevCapsW(id, out var caps, (uint)Marshal.SizeOf<JoyCaps>()) != 0)
            {
                continue;
            }
            _known.Add((id, caps.Vendor, caps.Product, Name(caps.Vendor, caps.Product)));
        }
    }

    /// <summary>
    /// The name Windows gives the device, found where its installer put it, with the vendor and
    /// product ids as the fallback.
    /// </summary>
    private static string Name(int vendor, int product)
    {
        // Ids are formatted as four upper-case hex digits to match the key name, e.g. vendor 1118
        // becomes 045E.
        var path = $@"System\CurrentControlSet\Control\MediaProperties\PrivateProperties\Joystick\OEM\VID_{vendor:X4}&PID_{product:X4}";
        // The current user's entry is checked first, so it wins over the machine-wide one.
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var key = hive.OpenSubKey(path);
                if (key?.GetValue("OEMName") is string name && name.Length > 0)
                {
                    return name;
                }
            }
            catch (Exception)
            {
                // An unreachable hive is the same as an absent key, and the fallback is always there.
            }
        }
        // Same hex formatting as the key, e.g. "Joystick 045E:028E".
        return $"Joystick {vendor:X4}:{product:X4}";
    }

    [DllImport("winmm.dll")]
    private static extern uint joyGetNumDevs();

    [DllImport("winmm.dll")]
    private static extern uint joyGetPosEx(uint id, ref JoyInfoEx info);

    /// <summary>
    /// JoyCaps mirrors the whole JOYCAPSW layout, so the size passed matches what winmm fills in.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern uint joyGetDevCapsW(uint id, out JoyCaps caps, uint size);

    /// <summary>
    /// Field order and string sizes must stay as they are: winmm writes into this memory by offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JoyCaps
    {
        public ushort Vendor;
        public ushort Product;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string Name;

        public uint XMin, XMax, YMin, YMax, ZMin, ZMax;
        public uint NumButtons;
        public uint PeriodMin, PeriodMax;
        public uint RMin, RMax, UMin, UMax, VMin, VMax;
        public uint Caps, MaxAxes, NumAxes, MaxButtons;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string RegKey;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string OemVxD;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JoyInfoEx
    {
        /// <summary>
        /// Thirteen uints in the JOYINFOEX order; Buttons is the ninth and is the only one read.
        /// </summary>
        public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2;
    }
}
