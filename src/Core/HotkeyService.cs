/*
 * Turns configured gesture strings into system-wide hotkeys and raises HotkeyPressed when one
 * fires, using up to three Win32 input paths side by side. Register parses each binding. Chords
 * with a modifier go to RegisterHotKey and arrive as WM_HOTKEY through the window hook. F1–F4 and
 * mouse gestures go to the low-level keyboard and mouse hooks and to Raw Input, and chords
 * RegisterHotKey refuses fall back to the keyboard hook. Hook and Raw Input hits all pass through
 * FireHotkey, whose per-gesture debounce lets a press seen by two paths fire once. Register calls
 * Dispose first, so a second call replaces the whole earlier setup.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using GameMicSoundboard.App.Models;

namespace GameMicSoundboard.App.Core;

public sealed class HotkeyService : IDisposable
{
    /// <summary>
    /// Carries the matched binding. For keyboard chords it is the copy with the canonical gesture
    /// text; for mouse gestures it is the caller's original binding. The WM_HOTKEY path raises it
    /// directly, without the debounce in FireHotkey.
    /// </summary>
    public event EventHandler<HotkeyBinding>? HotkeyPressed;
    /// <summary>
    /// Raised once per problem with a readable message; registration carries on with the remaining
    /// bindings.
    /// </summary>
    public event EventHandler<string>? RegistrationFailed;

    public int RegisteredHotkeyCount { get; private set; }
    /// <summary>
    /// Counts mouse gestures as well as F1–F4 and chords that fell back after RegisterHotKey failed
    /// or could not be expressed. It is zeroed if the keyboard hook cannot be installed.
    /// </summary>
    public int HookFallbackHotkeyCount { get; private set; }
    /// <summary>
    /// Zeroed when Raw Input device registration fails.
    /// </summary>
    public int RawInputHotkeyCount { get; private set; }
    /// <summary>
    /// Rebuilt at the end of every Register and emptied by Dispose; this exposes the live list, not
    /// a snapshot.
    /// </summary>
    public IReadOnlyList<string> LastRegistrationMessages => _registrationMessages;

    /// <summary>
    /// Win32 message numbers, hook ids, RegisterHotKey modifier flags and Raw Input flags, with the
    /// values the user32 headers define.
    /// </summary>
    private const int WmHotkey = 0x0312;
    private const int WhKeyboardLl = 13;
    private const int WhMouseLl = 14;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModWin = 0x0008;
    private const uint ModNoRepeat = 0x4000;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;
    private const int WmMButtonDown = 0x0207;
    private const int WmXButtonDown = 0x020B;
    private const int WmInput = 0x00FF;
    private const int XButton1 = 1;
    private const int XButton2 = 2;
    private const int RimTypeMouse = 0;
    private const int RimTypeKeyboard = 1;
    private const int RidInput = 0x10000003;
    private const int RidevInputSink = 0x00000100;
    private const ushort HidUsagePageGeneric = 0x01;
    private const ushort HidUsageGenericMouse = 0x02;
    private const ushort HidUsageGenericKeyboard = 0x06;
    private const ushort RiMouseMiddleButtonDown = 0x0010;
    private const ushort RiMouseButton4Down = 0x0040;
    private const ushort RiMouseButton5Down = 0x0100;
    /// <summary>
    /// Both hook delegates live in fields so they stay reachable while the native hooks hold
    /// pointers to them; a delegate created inline at the SetWindowsHookEx call could be collected
    /// while the hook is still installed.
    /// </summary>
    private readonly LowLevelKeyboardProc _keyboardProc;
    private readonly LowLevelMouseProc _mouseProc;
    /// <summary>
    /// RegisterHotKey id to binding, looked up when WM_HOTKEY reports that id in wParam.
    /// </summary>
    private readonly Dictionary<int, HotkeyBinding> _registered = new();
    /// <summary>
    /// Keyed by canonical chord text. It also holds the mouse gestures, so XButton keys that the
    /// keyboard hook reports under the names FormatVirtualKey gives can match.
    /// </summary>
    private readonly Dictionary<string, HotkeyBinding> _keyboardFallbackBindings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HotkeyBinding> _mouseBindings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only F1–F4 and mouse gestures ever land here, because ResolveRawKeyboardGesture yields bare
    /// key names only.
    /// </summary>
    private readonly Dictionary<string, HotkeyBinding> _rawInputBindings = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last accepted fire per gesture. Suppressed calls do not update it.
    /// </summary>
    private readonly Dictionary<string, long> _lastFireTicks = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _pressedKeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Chords already fired during the current hold. A chord is re-armed only when one of its keys
    /// is released.
    /// </summary>
    private readonly HashSet<string> _firedKeyboardChords = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _rawPressedKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _registrationMessages = new();
    /// <summary>
    /// Each attempt takes a new id, failed ones included, and Dispose resets the counter to 1000.
    /// </summary>
    private int _nextHotkeyId = 1000;
    private HwndSource? _source;
    private nint _windowHandle;
    private nint _keyboardHook;
    private nint _mouseHook;
    /// <summary>
    /// 120 ms × 10,000 ticks per ms = 1,200,000 ticks.
    /// </summary>
    private const long FireDebounceTicks = 120 * TimeSpan.TicksPerMillisecond;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the failure code right after a failed call.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, nint hMod, uint dwThreadId);

    /// <summary>
    /// Binds the same native SetWindowsHookEx again, with the keyboard delegate type as its
    /// callback parameter.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)]
    private static extern nint SetWindowsKeyboardHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Called with null, it returns the module handle of the running executable, which is passed as
    /// hMod to both hooks.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern nint GetModuleHandle(string? lpModuleName);

    [StructLayout(LayoutKind.Sequential)]
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public int dwFlags;
        public nint hwndTarget;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] RAWINPUTDEVICE[] pRawInputDevices,
        uint uiNumDevices,
        uint cbSize);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetRawInputData(nint hRawInput, int uiCommand, nint pData, ref int pcbSize, int cbSizeHeader);

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct RAWINPUTHEADER
    {
        public readonly int dwType;
        public readonly int dwSize;
        public readonly nint hDevice;
        public readonly nint wParam;
    }

    /// <summary>
    /// The native union of ulButtons and the button flag pair is 4-byte aligned, so usButtonFlags
    /// starts at offset 4, not 2.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private readonly struct RAWMOUSE
    {
        [FieldOffset(0)] public readonly ushort usFlags;
        [FieldOffset(4)] public readonly ushort usButtonFlags;
        [FieldOffset(6)] public readonly ushort usButtonData;
        [FieldOffset(8)] public readonly uint ulRawButtons;
        [FieldOffset(12)] public readonly int lLastX;
        [FieldOffset(16)] public readonly int lLastY;
        [FieldOffset(20)] public readonly uint ulExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct RAWKEYBOARD
    {
        public readonly ushort MakeCode;
        public readonly ushort Flags;
        public readonly ushort Reserved;
        public readonly ushort VKey;
        public readonly uint Message;
        public readonly uint ExtraInformation;
    }

    /// <summary>
    /// Mouse and keyboard data overlay at offset 0; header.dwType says which one is valid.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private readonly struct RAWINPUTDATA
    {
        [FieldOffset(0)] public readonly RAWMOUSE mouse;
        [FieldOffset(0)] public readonly RAWKEYBOARD keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct RAWINPUT
    {
        public readonly RAWINPUTHEADER header;
        public readonly RAWINPUTDATA data;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct POINT
    {
        public readonly int x;
        public readonly int y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct MSLLHOOKSTRUCT
    {
        public readonly POINT pt;
        /// <summary>
        /// For WM_XBUTTONDOWN, the high word holds which X button was pressed.
        /// </summary>
        public readonly int mouseData;
        public readonly int flags;
        public readonly int time;
        public readonly nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private readonly struct KBDLLHOOKSTRUCT
    {
        public readonly uint vkCode;
        public readonly uint scanCode;
        public readonly uint flags;
        public readonly uint time;
        public readonly nint dwExtraInfo;
    }

    private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);
    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    public HotkeyService()
    {
        _keyboardProc = OnLowLevelKeyboard;
        _mouseProc = OnLowLevelMouse;
    }

    /// <summary>
    /// Matches the six mouse spellings TryParseMouseGesture accepts, ignoring case and surrounding
    /// spaces, so "XButton1" gives true. Blank input gives false before any parsing.
    /// </summary>
    public static bool IsMouseGesture(string gesture)
    {
        return !string.IsNullOrWhiteSpace(gesture) && TryParseMouseGesture(gesture, out _);
    }

    /// <summary>
    /// Bindings are parsed first. Raw Input and each hook are installed only if their maps are
    /// still non-empty afterwards, and a failure at any stage only narrows the paths in use.
    /// WindowInteropHelper.Handle is zero until the window's HWND exists.
    /// </summary>
    public void Register(Window window, IEnumerable<HotkeyBinding> bindings)
    {
        Dispose();

        _windowHandle = new WindowInteropHelper(window).Handle;
        _source = HwndSource.FromHwnd(_windowHandle);
        // This hook receives both WM_HOTKEY and WM_INPUT. Without an HwndSource, neither message
        // is handled.
        _source?.AddHook(OnWindowMessage);

        foreach (var binding in bindings)
        {
            Register(binding);
        }

        // On failure the Raw Input map is dropped. F1–F4 and mouse gestures were also placed in
        // the hook maps, so the hooks still cover them.
        if (_rawInputBindings.Count > 0 && !RegisterRawInput(_windowHandle))
        {
            var winError = Marshal.GetLastWin32Error();
            RegistrationFailed?.Invoke(this, $"Raw Input 快捷键注册失败（错误 {winError}），全屏游戏内可能无法触发。");
            _rawInputBindings.Clear();
            RawInputHotkeyCount = 0;
        }

        if (_keyboardFallbackBindings.Count > 0)
        {
            // Thread id 0 installs one global low-level hook that serves every fallback chord.
            _keyboardHook = SetWindowsKeyboardHookEx(WhKeyboardLl, _keyboardProc, GetModuleHandle(null), 0);
            if (_keyboardHook == IntPtr.Zero)
            {
                RegistrationFailed?.Invoke(this, "键盘快捷键兼容兜底注册失败，请尝试重启软件。");
                _keyboardFallbackBindings.Clear();
                HookFallbackHotkeyCount = 0;
            }
        }

        if (_mouseBindings.Count > 0)
        {
            _mouseHook = SetWindowsHookEx(WhMouseLl, _mouseProc, GetModuleHandle(null), 0);
            if (_mouseHook == IntPtr.Zero)
            {
                RegistrationFailed?.Invoke(this, "鼠标快捷键注册失败，请尝试重启软件。");
                _mouseBindings.Clear();
            }
        }

        BuildRegistrationSummary();
    }

    /// <summary>
    /// Checks run in a fixed order: mouse gesture, chord normalisation, duplicates, F1–F4,
    /// RegisterHotKey, then hook fallback. For example, "shift + ctrl + a" becomes "Ctrl+Shift+A"
    /// and is registered with MOD_CONTROL | MOD_SHIFT | MOD_NOREPEAT and the virtual key of A.
    /// </summary>
    private void Register(HotkeyBinding binding)
    {
        if (TryParseMouseGesture(binding.Gesture, out var mouseGesture))
        {
            // Duplicates among mouse gestures are judged only by the mouse map.
            if (_mouseBindings.ContainsKey(mouseGesture))
            {
                RegistrationFailed?.Invoke(this, $"鼠标快捷键冲突：{binding.Gesture}");
                return;
            }

            // One mouse gesture goes into all three maps, so the mouse hook, the keyboard hook and
            // Raw Input can each catch it.
            _mouseBindings[mouseGesture] = binding;
            _keyboardFallbackBindings[mouseGesture] = binding;
            _rawInputBindings[mouseGesture] = binding;
            HookFallbackHotkeyCount++;
            RawInputHotkeyCount++;
            return;
        }

        if (!TryNormalizeKeyboardChord(binding.Gesture, out var normalizedChord))
        {
            RegistrationFailed?.Invoke(this, $"无法识别快捷键：{binding.Gesture}");
            return;
        }

        // The text compared is the canonical chord, so "alt+ctrl+x" and "Ctrl+Alt+X" collide.
        if (_keyboardFallbackBindings.ContainsKey(normalizedChord) || _registered.Values.Any(existing => string.Equals(existing.Gesture, normalizedChord, StringComparison.OrdinalIgnoreCase)))
        {
            RegistrationFailed?.Invoke(this, $"快捷键冲突或不可用：{binding.Gesture}");
            return;
        }

        // This copy carries the canonical gesture text that the hook and Raw Input paths also
        // produce.
        var normalized = new HotkeyBinding
        {
            ActionId = binding.ActionId,
            ClipId = binding.ClipId,
            CategoryId = binding.CategoryId,
            Gesture = normalizedChord
        };

        // F1–F4 without modifiers bypass RegisterHotKey and rely on the hook and Raw Input.
        if (IsStandaloneFunctionHotkey(normalizedChord))
        {
            _keyboardFallbackBindings[normalizedChord] = normalized;
            _rawInputBindings[normalizedChord] = normalized;
            HookFallbackHotkeyCount++;
            RawInputHotkeyCount++;
            return;
        }

        // Fails for chords whose key is not a WPF Key name. "Ctrl+MouseXButton1" is one case,
        // because ParseKey cannot parse "MouseXButton1", so it skips to the hook fallback below.
        if (TryBuildWindowsHotkey(normalizedChord, out var modifiers, out var vk))
        {
            var id = _nextHotkeyId++;
            // MOD_NOREPEAT stops a held key from sending repeated WM_HOTKEY messages.
            if (RegisterHotKey(_windowHandle, id, modifiers | ModNoRepeat, vk))
            {
                _registered[id] = normalized;
                RegisteredHotkeyCount++;
                return;
            }

            var winError = Marshal.GetLastWin32Error();
            RegistrationFailed?.Invoke(this, $"快捷键注册失败，已启用兼容兜底：{normalizedChord}（错误 {winError}）");
        }

        // Reached when RegisterHotKey refused the chord or the chord could not be expressed as
        // modifiers plus one virtual key.
        _keyboardFallbackBindings[normalizedChord] = normalized;
        HookFallbackHotkeyCount++;
    }

    /// <summary>
    /// Safe to repeat, since every step checks or clears its own state. Ids are unregistered before
    /// the map is cleared, because the ids are needed for that call.
    /// </summary>
    public void Dispose()
    {
        // Iterates a snapshot of the keys.
        foreach (var id in _registered.Keys.ToList())
        {
            UnregisterHotKey(_windowHandle, id);
        }

        _registered.Clear();
        _keyboardFallbackBindings.Clear();
        _mouseBindings.Clear();
        _rawInputBindings.Clear();
        _lastFireTicks.Clear();
        _pressedKeys.Clear();
        _firedKeyboardChords.Clear();
        _rawPressedKeys.Clear();
        _registrationMessages.Clear();
        RegisteredHotkeyCount = 0;
        HookFallbackHotkeyCount = 0;
        RawInputHotkeyCount = 0;
        _nextHotkeyId = 1000;

        if (_keyboardHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_keyboardHook);
            _keyboardHook = IntPtr.Zero;
        }

        if (_mouseHook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(_mouseHook);
            _mouseHook = IntPtr.Zero;
        }

        if (_source is not null)
        {
            _source.RemoveHook(OnWindowMessage);
            _source = null;
        }
    }

    /// <summary>
    /// For WM_HOTKEY, wParam is the registration id. The message is marked handled only when the id
    /// is one of ours. WM_INPUT is left unhandled so normal processing of the message continues.
    /// </summary>
    private nint OnWindowMessage(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey && _registered.TryGetValue(wParam.ToInt32(), out var binding))
        {
            HotkeyPressed?.Invoke(this, binding);
            handled = true;
        }
        else if (msg == WmInput)
        {
            HandleRawInput(lParam);
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// A negative nCode must be passed on untouched. Every key is always forwarded through
    /// CallNextHookEx, so the hook never swallows input.
    /// </summary>
    private nint OnLowLevelKeyboard(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var message = wParam.ToInt32();
            var data = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
            var keyName = FormatVirtualKey((int)data.vkCode);

            if (keyName is not null && (message == WmKeyDown || message == WmSysKeyDown))
            {
                // The key joins the held set before chords are computed, so the new key is part of
                // every chord checked.
                _pressedKeys.Add(keyName);

                // The lazy sequence over _pressedKeys is turned into a list before any handler
                // runs.
                foreach (var chord in GetPressedChords().ToList())
                {
                    // Add returns false for a chord already fired during this hold, so auto-repeat
                    // key-downs fire nothing. Holding Ctrl+Shift+A fires once, on the first A
                    // down.
                    if (_keyboardFallbackBindings.TryGetValue(chord, out var binding) && _firedKeyboardChords.Add(chord))
                    {
                        FireHotkey(chord, binding);
                    }
                }
            }
            else if (keyName is not null && (message == WmKeyUp || message == WmSysKeyUp))
            {
                _pressedKeys.Remove(keyName);

                // Every fired chord that contains the released key is re-armed. Releasing Shift
                // re-arms "Ctrl+Shift+A", and pressing Shift again while Ctrl and A are still held
                // fires it again.
                foreach (var chord in _firedKeyboardChords.Where(chord => chord.Split('+').Contains(keyName, StringComparer.OrdinalIgnoreCase)).ToList())
                {
                    _firedKeyboardChords.Remove(chord);
                }
            }
        }

        return CallNextHookEx(_keyboardHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Only middle-button and X-button downs are examined. All mouse messages are passed on.
    /// </summary>
    private nint OnLowLevelMouse(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            var message = wParam.ToInt32();
            var gesture = message switch
            {
                WmMButtonDown => "MouseMiddle",
                WmXButtonDown => ResolveXButtonGesture(lParam),
                _ => null
            };

            if (gesture is not null && _mouseBindings.TryGetValue(gesture, out var binding))
            {
                FireHotkey(gesture, binding);
            }
        }

        return CallNextHookEx(_mouseHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Uses the usual two-call pattern. The first call asks for the size, and the second fills a
    /// buffer of that size.
    /// </summary>
    private void HandleRawInput(nint lParam)
    {
        if (_rawInputBindings.Count == 0)
        {
            return;
        }

        var size = 0;
        // With a null buffer, GetRawInputData only writes the needed byte count into size.
        GetRawInputData(lParam, RidInput, IntPtr.Zero, ref size, Marshal.SizeOf<RAWINPUTHEADER>());
        if (size <= 0)
        {
            return;
        }

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            // The return value is the number of bytes copied; any other count drops the message.
            if (GetRawInputData(lParam, RidInput, buffer, ref size, Marshal.SizeOf<RAWINPUTHEADER>()) != size)
            {
                return;
            }

            var raw = Marshal.PtrToStructure<RAWINPUT>(buffer);
            var gesture = raw.header.dwType switch
            {
                RimTypeMouse => ResolveRawMouseGesture(raw.data.mouse),
                RimTypeKeyboard => ResolveRawKeyboardGesture(raw.data.keyboard),
                _ => null
            };

            if (gesture is not null && _rawInputBindings.TryGetValue(gesture, out var binding))
            {
                FireHotkey(gesture, binding);
            }
        }
        finally
        {
            // The buffer is freed on every path, early return included.
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Debounces per gesture across all paths. A middle click seen by the mouse hook at t and by
    /// Raw Input 1 ms later is dropped the second time, because 10,000 ticks is under 1,200,000.
    /// The time is stored only when a fire goes through.
    /// </summary>
    private void FireHotkey(string gesture, HotkeyBinding binding)
    {
        var now = DateTime.UtcNow.Ticks;
        if (_lastFireTicks.TryGetValue(gesture, out var lastTicks) && now - lastTicks < FireDebounceTicks)
        {
            return;
        }

        _lastFireTicks[gesture] = now;
        HotkeyPressed?.Invoke(this, binding);
    }

    /// <summary>
    /// Registers the generic mouse and keyboard HID usages with RIDEV_INPUTSINK, which delivers
    /// input to hwnd even while another window has focus. That flag requires hwndTarget to be set.
    /// </summary>
    private static bool RegisterRawInput(nint hwnd)
    {
        var devices = new[]
        {
            new RAWINPUTDEVICE
            {
                usUsagePage = HidUsagePageGeneric,
                usUsage = HidUsageGenericMouse,
                dwFlags = RidevInputSink,
                hwndTarget = hwnd
            },
            new RAWINPUTDEVICE
            {
                usUsagePage = HidUsagePageGeneric,
                usUsage = HidUsageGenericKeyboard,
                dwFlags = RidevInputSink,
                hwndTarget = hwnd
            }
        };

        return RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf<RAWINPUTDEVICE>());
    }

    /// <summary>
    /// Splits on '+', trims, drops empty parts, maps each token, silently drops unknown tokens and
    /// removes duplicates. So "ctrl+foo+a" becomes ["Ctrl", "A"], and then "Ctrl+A".
    /// </summary>
    private static bool TryNormalizeKeyboardChord(string gesture, out string normalized)
    {
        normalized = string.Empty;
        var parts = gesture
            .Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeKeyToken)
            .Where(part => part is not null)
            .Select(part => part!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return TryBuildSafeKeyboardChord(parts, out normalized);
    }

    /// <summary>
    /// Six spellings, ignoring case, map to three canonical names. Anything else returns false with
    /// an empty result.
    /// </summary>
    private static bool TryParseMouseGesture(string gesture, out string normalized)
    {
        normalized = gesture.Trim().ToLowerInvariant() switch
        {
            "mousemiddle" => "MouseMiddle",
            "middlemouse" => "MouseMiddle",
            "mousexbutton1" => "MouseXButton1",
            "xbutton1" => "MouseXButton1",
            "mousexbutton2" => "MouseXButton2",
            "xbutton2" => "MouseXButton2",
            _ => string.Empty
        };

        return normalized.Length > 0;
    }

    /// <summary>
    /// A single digit is mapped to D0–D9 by hand, because Enum.TryParse would read "3" as the
    /// enum's numeric value. So '3' becomes Key.D0 + 3, which is Key.D3.
    /// </summary>
    private static Key? ParseKey(string text)
    {
        if (text.Length == 1 && char.IsDigit(text[0]))
        {
            return (Key)((int)Key.D0 + (text[0] - '0'));
        }

        // Apart from the two named cases, any Key enum name is accepted without regard to case, so
        // "f5" gives Key.F5. Other text gives null.
        return text.ToLowerInvariant() switch
        {
            "space" => Key.Space,
            "pause" => Key.Pause,
            _ => Enum.TryParse<Key>(text, true, out var parsed) ? parsed : null
        };
    }

    /// <summary>
    /// With no modifier held, only held F1–F4 or XButton aliases come out, as bare names. Otherwise
    /// each held non-modifier key yields one chord with all held modifiers, so holding Shift, Ctrl,
    /// A and B gives "Ctrl+Shift+A" and "Ctrl+Shift+B". Holding only modifiers yields nothing.
    /// </summary>
    private IEnumerable<string> GetPressedChords()
    {
        var modifiers = _pressedKeys.Where(IsModifierToken).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var mainKeys = _pressedKeys.Where(key => !IsModifierToken(key)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        if (modifiers.Count == 0)
        {
            foreach (var key in mainKeys.Where(key => IsStandaloneFunctionHotkey(key) || IsMouseKeyboardAlias(key)))
            {
                yield return key;
            }

            yield break;
        }

        foreach (var key in mainKeys)
        {
            yield return NormalizeChord(modifiers, key);
        }
    }

    /// <summary>
    /// Maps modifier synonyms to canonical names. Other tokens go through ParseKey and
    /// FormatKeyName, so "control" becomes "Ctrl", "d7" becomes "7" and "browserback" becomes
    /// "MouseXButton1". Unknown text gives null.
    /// </summary>
    private static string? NormalizeKeyToken(string text)
    {
        return text.Trim().ToLowerInvariant() switch
        {
            "ctrl" or "control" => "Ctrl",
            "alt" => "Alt",
            "shift" => "Shift",
            "win" or "windows" => "Win",
            _ => ParseKey(text) is { } key ? FormatKeyName(key) : null
        };
    }

    private static bool IsModifierToken(string token)
    {
        return token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Alt", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Shift", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Win", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Produces the same token names that NormalizeKeyToken gives binding text, so keys seen by the
    /// hook compare equal to the bindings. Left, right and generic codes for each modifier collapse
    /// into one name. Codes KeyInterop cannot map give null and are ignored.
    /// </summary>
    private static string? FormatVirtualKey(int virtualKey)
    {
        return virtualKey switch
        {
            0x10 or 0xA0 or 0xA1 => "Shift",
            0x11 or 0xA2 or 0xA3 => "Ctrl",
            0x12 or 0xA4 or 0xA5 => "Alt",
            0x5B or 0x5C => "Win",
            0xA6 => "MouseXButton1",
            0xA7 => "MouseXButton2",
            _ => KeyInterop.KeyFromVirtualKey(virtualKey) is var key && key != Key.None ? FormatKeyName(key) : null
        };
    }

    /// <summary>
    /// Digits become bare "0"–"9", the two browser keys become the mouse aliases, and every other
    /// key keeps its enum name, such as "F1" or "OemPlus".
    /// </summary>
    private static string FormatKeyName(Key key)
    {
        return key switch
        {
            Key.BrowserBack => "MouseXButton1",
            Key.BrowserForward => "MouseXButton2",
            >= Key.D0 and <= Key.D9 => ((int)key - (int)Key.D0).ToString(),
            _ => key.ToString()
        };
    }

    /// <summary>
    /// Exactly one non-modifier key is required, so "Ctrl+A+B" and "Ctrl+Alt" fail. Without a
    /// modifier, only F1–F4 or an XButton alias is allowed, so "A" fails and "F2" becomes "F2".
    /// </summary>
    private static bool TryBuildSafeKeyboardChord(IEnumerable<string> parts, out string normalized)
    {
        normalized = string.Empty;
        var values = parts.Where(part => !string.IsNullOrWhiteSpace(part)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var modifiers = new List<string>();

        foreach (var modifier in new[] { "Ctrl", "Alt", "Shift", "Win" })
        {
            if (values.Any(part => part.Equals(modifier, StringComparison.OrdinalIgnoreCase)))
            {
                modifiers.Add(modifier);
            }
        }

        var nonModifiers = values.Where(part => !IsModifierToken(part)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (nonModifiers.Count != 1)
        {
            return false;
        }

        if (modifiers.Count == 0)
        {
            if (!IsStandaloneFunctionHotkey(nonModifiers[0]) && !IsMouseKeyboardAlias(nonModifiers[0]))
            {
                return false;
            }

            normalized = nonModifiers[0];
            return true;
        }

        normalized = NormalizeChord(modifiers, nonModifiers[0]);
        return true;
    }

    private static bool IsStandaloneFunctionHotkey(string key)
    {
        return key.Equals("F1", StringComparison.OrdinalIgnoreCase)
            || key.Equals("F2", StringComparison.OrdinalIgnoreCase)
            || key.Equals("F3", StringComparison.OrdinalIgnoreCase)
            || key.Equals("F4", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsMouseKeyboardAlias(string key)
    {
        return key.Equals("MouseXButton1", StringComparison.OrdinalIgnoreCase)
            || key.Equals("MouseXButton2", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Emits modifiers in the fixed order Ctrl, Alt, Shift, Win, then the key, joined by '+'. So
    /// {Shift, Ctrl} with "A" gives "Ctrl+Shift+A". Registration and the hook both use this form,
    /// which is why their strings compare equal.
    /// </summary>
    private static string NormalizeChord(IEnumerable<string> modifiers, string key)
    {
        var parts = new List<string>();
        foreach (var modifier in new[] { "Ctrl", "Alt", "Shift", "Win" })
        {
            if (modifiers.Any(part => part.Equals(modifier, StringComparison.OrdinalIgnoreCase)))
            {
                parts.Add(modifier);
            }
        }

        parts.Add(key);
        return string.Join('+', parts);
    }

    /// <summary>
    /// ORs one MOD_ flag per modifier part. "Ctrl+Alt+7" gives 0x0002 | 0x0001 = 0x0003, and
    /// ParseKey("7") gives Key.D7, which KeyInterop turns into a virtual key. It fails when the key
    /// text is not a Key name or maps to virtual key 0.
    /// </summary>
    private static bool TryBuildWindowsHotkey(string normalizedChord, out uint modifiers, out uint virtualKey)
    {
        modifiers = 0;
        virtualKey = 0;

        var parts = normalizedChord.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        var nonModifierParts = parts.Where(part => !IsModifierToken(part)).ToList();
        if (nonModifierParts.Count != 1)
        {
            return false;
        }

        foreach (var part in parts)
        {
            modifiers |= part.ToLowerInvariant() switch
            {
                "ctrl" => ModControl,
                "alt" => ModAlt,
                "shift" => ModShift,
                "win" => ModWin,
                _ => 0
            };
        }

        var key = ParseKey(nonModifierParts[0]);
        if (key is null)
        {
            return false;
        }

        virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key.Value);
        return virtualKey != 0;
    }

    /// <summary>
    /// Adds a line only for each non-zero count. The mouse line uses the map itself, so it
    /// disappears after a failed mouse hook cleared the map.
    /// </summary>
    private void BuildRegistrationSummary()
    {
        _registrationMessages.Clear();

        if (RegisteredHotkeyCount > 0)
        {
            _registrationMessages.Add($"系统热键 {RegisteredHotkeyCount} 个");
        }

        if (RawInputHotkeyCount > 0)
        {
            _registrationMessages.Add($"Raw Input {RawInputHotkeyCount} 个");
        }

        if (HookFallbackHotkeyCount > 0)
        {
            _registrationMessages.Add($"兼容兜底 {HookFallbackHotkeyCount} 个");
        }

        if (_mouseBindings.Count > 0)
        {
            _registrationMessages.Add($"鼠标快捷键 {_mouseBindings.Count} 个");
        }
    }

    private static string? ResolveXButtonGesture(nint lParam)
    {
        var data = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
        // Shifts the high word of mouseData down and masks it to 16 bits; 1 and 2 name the two X
        // buttons.
        var button = (data.mouseData >> 16) & 0xFFFF;
        return button switch
        {
            XButton1 => "MouseXButton1",
            XButton2 => "MouseXButton2",
            _ => null
        };
    }

    /// <summary>
    /// Tracks held keys, modifiers included, across WM_INPUT messages in _rawPressedKeys.
    /// Keyboard.Message carries the window message for the event. Only a bare key name is returned,
    /// so only F1–F4 and the XButton aliases can ever match _rawInputBindings.
    /// </summary>
    private string? ResolveRawKeyboardGesture(RAWKEYBOARD keyboard)
    {
        var keyName = FormatVirtualKey(keyboard.VKey);
        // Only key-down reports are matched. Key-up and other messages yield no gesture and
        // re-arm the key.
        if (keyboard.Message != WmKeyDown && keyboard.Message != WmSysKeyDown)
        {
            _rawPressedKeys.Remove(keyName ?? "");
            return null;
        }

        // Only the first key-down of a press counts, so auto-repeat while the key is held fires
        // nothing more; with a modifier held it is a chord, which the bare binding does not match.
        return keyName is not null && _rawPressedKeys.Add(keyName) && !_rawPressedKeys.Any(IsModifierToken) ? keyName : null;
    }

    /// <summary>
    /// Tests only the down-transition bits, in the order middle, button 4, button 5. If one report
    /// carries several, only the first in that order is returned, and button-up bits are ignored.
    /// </summary>
    private static string? ResolveRawMouseGesture(RAWMOUSE mouse)
    {
        var button = mouse.usButtonFlags;

        if ((button & RiMouseMiddleButtonDown) != 0)
        {
            return "MouseMiddle";
        }

        if ((button & RiMouseButton4Down) != 0)
        {
            return "MouseXButton1";
        }

        if ((button & RiMouseButton5Down) != 0)
        {
            return "MouseXButton2";
        }

        return null;
    }
}
