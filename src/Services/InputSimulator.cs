using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace RemoteControl.Desktop.Services
{
    /// <summary>
    /// 在电脑当前焦点窗口中按下快捷键和输入文本：user32 的 keybd_event 与剪贴板函数
    /// </summary>
    public static class InputSimulator
    {
        private const uint KEYEVENTF_KEYUP = 0x0002;
        private const uint CF_UNICODETEXT = 13;
        private const uint GMEM_MOVEABLE = 0x0002;

        /// <summary>
        /// 发送文本后是否把发送的文本留在剪贴板上；关闭时恢复发送前的剪贴板文本
        /// </summary>
        public static bool PreserveClipboardTextAfterSend { get; set; }

        /// <summary>
        /// ShortcutEditDialog 可录制或接受的按键名称对应的 Windows 虚拟键码
        /// </summary>
        private static readonly Dictionary<string, byte> _virtualKeys = CreateVirtualKeys();

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint uFormat, IntPtr hMem);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr hMem);

        private static Dictionary<string, byte> CreateVirtualKeys()
        {
            var keys = new Dictionary<string, byte>
            {
                ["ctrl"] = 0x11, ["control"] = 0x11, ["alt"] = 0x12, ["shift"] = 0x10, ["win"] = 0x5B, ["windows"] = 0x5B,
                ["space"] = 0x20, ["enter"] = 0x0D, ["return"] = 0x0D, ["tab"] = 0x09, ["escape"] = 0x1B,
                ["backspace"] = 0x08, ["delete"] = 0x2E, ["insert"] = 0x2D, ["home"] = 0x24, ["end"] = 0x23,
                ["pageup"] = 0x21, ["pagedown"] = 0x22, ["printscreen"] = 0x2C, ["scrolllock"] = 0x91, ["pause"] = 0x13,
                ["left"] = 0x25, ["up"] = 0x26, ["right"] = 0x27, ["down"] = 0x28
            };
            for (var c = 'a'; c <= 'z'; c++) keys[c.ToString()] = (byte)char.ToUpperInvariant(c);
            for (var i = 0; i <= 9; i++)
            {
                keys[i.ToString()] = (byte)('0' + i);
                keys["num" + i] = (byte)(0x60 + i);
            }
            for (var i = 1; i <= 12; i++) keys["f" + i] = (byte)(0x70 + i - 1);
            return keys;
        }

        /// <summary>
        /// 按下如 "ctrl+shift+c" 的组合键：按顺序按下每个键，再倒序松开。含未知按键时抛出异常，什么也不按
        /// </summary>
        public static void SendShortcut(string keys)
        {
            var codes = keys.Split('+').Select(part =>
            {
                var name = part.Trim().ToLowerInvariant();
                return _virtualKeys.TryGetValue(name, out var code) ? code : throw new ArgumentException($"未知按键: {name}");
            }).ToList();

            foreach (var code in codes)
            {
                keybd_event(code, 0, 0, UIntPtr.Zero);
            }
            for (var i = codes.Count - 1; i >= 0; i--)
            {
                keybd_event(codes[i], 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            }
        }

        /// <summary>
        /// 把文本放到剪贴板并按 Ctrl+V 粘贴到焦点窗口
        /// </summary>
        public static void SendText(string text)
        {
            var previousText = PreserveClipboardTextAfterSend ? null : GetClipboardText();
            SetClipboardText(text);
            SendShortcut("ctrl+v");

            if (!PreserveClipboardTextAfterSend)
            {
                // 目标窗口异步处理粘贴，稍等再恢复原来的剪贴板内容
                Thread.Sleep(100);
                SetClipboardText(previousText);
            }
        }

        internal static string? GetClipboardText()
        {
            OpenClipboardOrThrow();
            try
            {
                var handle = GetClipboardData(CF_UNICODETEXT);
                if (handle == IntPtr.Zero) return null;
                var pointer = GlobalLock(handle);
                try
                {
                    return Marshal.PtrToStringUni(pointer);
                }
                finally
                {
                    GlobalUnlock(handle);
                }
            }
            finally
            {
                CloseClipboard();
            }
        }

        /// <summary>
        /// 以 CF_UNICODETEXT 写入剪贴板；text 为 null 时只清空剪贴板
        /// </summary>
        internal static void SetClipboardText(string? text)
        {
            OpenClipboardOrThrow();
            try
            {
                EmptyClipboard();
                if (text == null) return;

                var bytes = (text.Length + 1) * 2;
                var handle = GlobalAlloc(GMEM_MOVEABLE, (UIntPtr)bytes);
                var pointer = GlobalLock(handle);
                Marshal.Copy(text.ToCharArray(), 0, pointer, text.Length);
                Marshal.WriteInt16(pointer, text.Length * 2, 0);
                GlobalUnlock(handle);

                if (SetClipboardData(CF_UNICODETEXT, handle) == IntPtr.Zero)
                {
                    throw new InvalidOperationException($"写入剪贴板失败，错误码: {Marshal.GetLastWin32Error()}");
                }
            }
            finally
            {
                CloseClipboard();
            }
        }

        private static void OpenClipboardOrThrow()
        {
            if (!OpenClipboard(IntPtr.Zero))
            {
                throw new InvalidOperationException($"无法打开剪贴板，错误码: {Marshal.GetLastWin32Error()}");
            }
        }
    }
}
