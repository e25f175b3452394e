/*
 * Describes one push-to-talk input: a keyboard or mouse virtual key with modifiers, a winmm
 * joystick button, or a button or hat direction on a device found by id. Validate rejects field
 * combinations outside those three shapes, Pressed and Available poll the matching Windows API,
 * and Matches maps raw device button and hat arrays onto a binding.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace ZenlaTec.Native;

/// <summary>
/// The defaults bind Ctrl+Alt+Space, since 32 is the virtual-key code for space.
/// </summary>
public sealed record InputBinding(
    int VirtualKey = 32, bool Control = true, bool Alt = true, bool Shift = false,
    int? Joystick = null, int? Button = null, Guid? DeviceId = null, int? Hat = null, int? Direction = null, string? DeviceName = null)
{
    public void Validate()
    {
        if (DeviceName?.Length > 120 || DeviceName?.Any(char.IsControl) == true)
            throw new ArgumentException("Choose a valid controller.");
        if (DeviceId is { } id)
        {
            // A device binding needs a non-empty id, no Joystick, and exactly one of a button from
            // 1 to 128 or a hat from 0 to 3, and a hat always comes with a direction from 0 to 7.
            bool invalid = id == Guid.Empty || Joystick is not null || (Button is null) == (Hat is null) ||
                (Button is not null && Button is < 1 or > 128) || (Hat is not null && Hat is < 0 or > 3) ||
                (Direction is not null && Direction is < 0 or > 7) || (Hat is null) != (Direction is null);
            if (invalid) throw new ArgumentException("Choose a controller button or hat direction.");
            return;
        }
        // Otherwise, a joystick from 0 to 15 and a button from 1 to 32 (one bit each in the winmm
        // button mask) must come together, and a key-only binding needs a non-zero key.
        bool deviceInvalid = Hat is not null || Direction is not null || VirtualKey is < 0 or > 254 || Joystick is not null and (< 0 or > 15) ||
            Button is not null and (< 1 or > 32) || (Joystick is null) != (Button is null) ||
            (Joystick is null && VirtualKey == 0);
        if (deviceInvalid) throw new ArgumentException("Choose a keyboard, mouse or controller button.");
        if (Joystick is null && VirtualKey is 73 or 79 && Control && Alt)
            throw new ArgumentException("Ctrl + Alt + I and Ctrl + Alt + O are reserved for overlays.");
    }

    public bool Pressed(bool exactModifiers = false)
    {
        if (DeviceId is { } id)
            return InputDevices.Pressed(id, Button, Hat, Direction);
        if (Joystick is { } j && Button is { } b)
        {
            // The flag asks winmm to return button state only; a return value of 0 means success,
            // and button b is bit b-1 of the mask.
            var info = new JoyInfo { Size = (uint)Marshal.SizeOf<JoyInfo>(), Flags = 0x00000080 };
            return joyGetPosEx((uint)j, ref info) == 0 && ((int)info.Buttons & (1 << (b - 1))) != 0;
        }
        if (!Down(VirtualKey)) return false;
        // The exact form needs each modifier to match its flag, so Ctrl+Space fails when Alt is
        // also held; the loose form only needs every required modifier down.
        return exactModifiers
            ? Control == Down(0x11) && Alt == Down(0x12) && Shift == Down(0x10)
            : (!Control || Down(0x11)) && (!Alt || Down(0x12)) && (!Shift || Down(0x10));
    }

    public bool Available()
    {
        if (DeviceId is { } id)
            return InputDevices.Available(id);
        if (Joystick is { } j)
        {
            var info = new JoyInfo { Size = (uint)Marshal.SizeOf<JoyInfo>(), Flags = 0x00000080 };
            return joyGetPosEx((uint)j, ref info) == 0;
        }
        // Key bindings are treated as readable whenever a foreground window exists.
        return GetForegroundWindow() != IntPtr.Zero;
    }

    public static bool Matches(bool[] buttons, int[] hats, int? button, int? hat, int? direction)
    {
        // Buttons are 1-based, so button 3 reads buttons[2].
        if (button is { } b) return b is >= 1 && b <= buttons.Length && buttons[b - 1];
        if (hat is not { } index || direction is not { } heading || index < 0 || index >= hats.Length || heading is < 0 or > 7 ||
            (hats[index] & 0xFFFF) == 0xFFFF || hats[index] is < 0 or >= 36000) return false;
        // Hat values are hundredths of a degree, split into eight 45-degree sectors centred on
        // each heading: 9000 gives 11250/4500=2, and 35000 wraps to 1250/4500=0.
        return ((hats[index] + 2250) % 36000) / 4500 == heading;
    }

    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern IntPtr GetForegroundWindow();

    [DllImport("winmm.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern uint joyGetPosEx(uint id, ref JoyInfo info);

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down now.
    /// </summary>
    internal static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

    struct JoyInfo
    {
        public uint Size;
        public uint Flags;
        public uint X;
        public uint Y;
        public uint Z;
        public uint R;
        public uint U;
        public uint V;
        public uint Buttons;
        public uint ButtonNumber;
        public uint Pov;
        public uint Reserved1;
        public uint Reserved2;
    }
}
