using InternetMouse.Protocol;

namespace InternetMouse.Core.Input;

/// <summary>
/// Injects the phone's buttons and keys and remembers what is held, so that ReleaseAll and the
/// InputState correction release exactly the buttons and keys still down.
/// </summary>
public sealed class PressedStateTracker
{
    // Android's META_ALT_ON, META_CTRL_ON and META_META_ON: with one of them, a Hybrid-mode key
    // goes as its virtual key (a shortcut) rather than as its character.
    private const int CtrlAltMetaMask = 0x02 | 0x1000 | 0x10000;

    private readonly object _lock = new();
    // Held keys by Android key code, with what was injected for them.
    private readonly Dictionary<int, (ushort Code, bool Unicode)> _heldKeys = new();
    // Held buttons as InputStateMessage.PressedButtons: bit n is MouseButton n.
    private byte _heldButtons;

    public KeyboardMode Mode { get; private set; }
    public KeyboardLayout Layout { get; private set; }

    public void ApplyMouseButton(MouseButton button, ButtonAction action)
    {
        lock (_lock) SetButton(button, action == ButtonAction.Down);
    }

    public void ApplyKeyEvent(KeyEventMessage key)
    {
        lock (_lock)
        {
            var up = key.Action == KeyAction.Up;
            if (up && _heldKeys.Remove(key.AndroidKeyCode, out var held))
            {
                Inject(held, up);
                return;
            }

            var vk = MapKey(key.AndroidKeyCode);
            var asChar = key.UnicodeChar != 0 && (vk == 0 || Mode == KeyboardMode.Text
                || (Mode == KeyboardMode.Hybrid && (key.MetaState & CtrlAltMetaMask) == 0));
            if (!asChar && vk == 0) return;

            var injected = asChar ? ((ushort)key.UnicodeChar, true) : (vk, false);
            Inject(injected, up);
            if (!up) _heldKeys[key.AndroidKeyCode] = injected;
        }
    }

    public void ApplyKeyboardSettings(KeyboardMode mode, KeyboardLayout layout)
    {
        lock (_lock)
        {
            Mode = mode;
            Layout = layout;
        }
    }

    /// <summary>
    /// Brings what is held to the phone's reported state: releases the buttons and keys no longer
    /// listed and presses those listed that are not held.
    /// </summary>
    public void ApplyInputState(InputStateMessage state)
    {
        lock (_lock)
        {
            foreach (var button in Enum.GetValues<MouseButton>())
            {
                var listed = (state.PressedButtons & (1 << (int)button)) != 0;
                if (listed != ((_heldButtons & (1 << (int)button)) != 0))
                    SetButton(button, listed);
            }

            foreach (var code in _heldKeys.Keys.Except(state.PressedKeyCodes).ToList())
            {
                Inject(_heldKeys[code], up: true);
                _heldKeys.Remove(code);
            }

            foreach (var code in state.PressedKeyCodes.Except(_heldKeys.Keys).ToList())
            {
                var vk = MapKey(code);
                if (vk == 0) continue;
                Inject((vk, false), up: false);
                _heldKeys[code] = (vk, false);
            }
        }
    }

    public void ReleaseAll() => ApplyInputState(new InputStateMessage(0, 0, 0, [], 0));

    private void SetButton(MouseButton button, bool down)
    {
        // MOUSEEVENTF_*DOWN flags, with XBUTTON1/XBUTTON2 as mouseData; each *UP flag is twice its DOWN.
        var (downFlag, data) = button switch
        {
            MouseButton.Left => (0x0002u, 0),
            MouseButton.Right => (0x0008u, 0),
            MouseButton.Middle => (0x0020u, 0),
            MouseButton.X1 => (0x0080u, 1),
            MouseButton.X2 => (0x0080u, 2),
            _ => (0u, 0)
        };
        if (downFlag == 0) return;

        SendInputInjector.Button(down ? downFlag : downFlag * 2, data);
        var bit = 1 << (int)button;
        _heldButtons = (byte)(down ? _heldButtons | bit : _heldButtons & ~bit);
    }

    private static void Inject((ushort Code, bool Unicode) key, bool up)
    {
        if (key.Unicode) SendInputInjector.UnicodeChar(key.Code, up);
        else SendInputInjector.Key(key.Code, up);
    }

    /// <summary>Android KEYCODE_* to Windows VK_*; 0 where there is no mapping.</summary>
    private static ushort MapKey(int androidKeyCode) => androidKeyCode switch
    {
        >= 29 and <= 54 => (ushort)(0x41 + androidKeyCode - 29),   // A-Z
        >= 7 and <= 16 => (ushort)(0x30 + androidKeyCode - 7),      // 0-9
        >= 131 and <= 142 => (ushort)(0x70 + androidKeyCode - 131), // F1-F12
        59 => 0xA0, 60 => 0xA1,     // Shift left, right
        113 => 0xA2, 114 => 0xA3,   // Ctrl left, right
        57 => 0xA4, 58 => 0xA5,     // Alt left, right
        117 => 0x5B, 118 => 0x5C,   // Meta left, right: the Windows keys
        66 => 0x0D,                 // Enter
        67 => 0x08,                 // Del: Backspace
        61 => 0x09,                 // Tab
        111 => 0x1B,                // Escape
        62 => 0x20,                 // Space
        19 => 0x26, 20 => 0x28,     // D-pad up, down
        21 => 0x25, 22 => 0x27,     // D-pad left, right
        122 => 0x24, 123 => 0x23,   // Home, End
        92 => 0x21, 93 => 0x22,     // Page Up, Page Down
        124 => 0x2D,                // Insert
        112 => 0x2E,                // Forward delete: Delete
        _ => 0
    };
}
