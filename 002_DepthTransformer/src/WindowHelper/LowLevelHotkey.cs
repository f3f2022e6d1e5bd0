using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using static DepthTransformer.WindowHelper.MessageHelp;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// Hotkeys through a low-level keyboard hook rather than RegisterHotKey, so that Tab held can
    /// be a modifier. The modifier is the value Settings stores: 2 Ctrl, 1 Alt, 9 Tab.
    /// </summary>
    public class LowLevelHotkey : IDisposable
    {
        private readonly Dictionary<ShortcutType, (int key, int modifier, Action action)> _hotkeys = new Dictionary<ShortcutType, (int key, int modifier, Action action)>();
        // Kept in a field so the collector leaves the hook's delegate alive.
        private User32.LowLevelKeyboardProc _proc;
        private IntPtr _hookId = IntPtr.Zero;

        /// <summary>
        /// A ShortcutType holds one pair: registering it again replaces the old one.
        /// </summary>
        public void Register(ShortcutType type, int key, int modifier, Action action)
        {
            _hotkeys[type] = (key, modifier, action);
        }

        public bool IsHotkeyRegistered(int key, int modifier)
        {
            return _hotkeys.Values.Any(hotkey => hotkey.key == key && hotkey.modifier == modifier);
        }

        public void Start()
        {
            _proc = HookCallback;
            using (var module = Process.GetCurrentProcess().MainModule)
            {
                _hookId = User32.SetWindowsHookEx(User32.WH_KEYBOARD_LL, _proc, User32.GetModuleHandle(module.ModuleName), 0);
            }
        }

        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && (wParam == (IntPtr)User32.WM_KEYDOWN || wParam == (IntPtr)User32.WM_SYSKEYDOWN))
            {
                // vkCode is the first field of KBDLLHOOKSTRUCT.
                int key = Marshal.ReadInt32(lParam);
                foreach (var hotkey in _hotkeys.Values)
                {
                    if (hotkey.key == key && IsModifierDown(hotkey.modifier))
                    {
                        hotkey.action();
                        // 吞掉该按键
                        return (IntPtr)1;
                    }
                }
            }
            return User32.CallNextHookEx(_hookId, nCode, wParam, lParam);
        }

        private static bool IsModifierDown(int modifier)
        {
            switch (modifier)
            {
                case 2: return (User32.GetAsyncKeyState(0x11) & 0x8000) != 0; // VK_CONTROL
                case 1: return (User32.GetAsyncKeyState(0x12) & 0x8000) != 0; // VK_MENU
                case 9: return (User32.GetAsyncKeyState(0x09) & 0x8000) != 0; // VK_TAB
                default: return false;
            }
        }

        public void Dispose()
        {
            if (_hookId != IntPtr.Zero)
            {
                User32.UnhookWindowsHookEx(_hookId);
                _hookId = IntPtr.Zero;
            }
        }
    }
}
