// Stand-in for the CLRTools library (not available): the Win32 window calls, managed (no user32 under Mono, and
// this process sees no foreign top-level windows, so lookups find none and messages to no window answer 0).
using System;
using System.Collections.Generic;

namespace CLRTools
{
    public static class NativeMethods
    {
        public enum GetWindowCmd : uint
        {
            GW_HWNDNEXT = 2
        }

        private static readonly Dictionary<string, uint> sMessages = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One stable message id per name (case-insensitive, as Win32), from 0xC000 upwards.</summary>
        public static uint RegisterWindowMessage(string lpString)
        {
            if (string.IsNullOrEmpty(lpString))
                return 0;
            lock (sMessages)
            {
                if (!sMessages.TryGetValue(lpString, out uint id))
                {
                    id = 0xC000u + (uint)sMessages.Count;
                    sMessages.Add(lpString, id);
                }
                return id;
            }
        }

        /// <summary>No top-level window is known, so none is found.</summary>
        public static IntPtr FindWindow(string lpClassName, string lpWindowName) => IntPtr.Zero;

        public static IntPtr GetParent(IntPtr hWnd) => IntPtr.Zero;

        /// <summary>No known window: processId is left unchanged and 0 returned.</summary>
        public static uint GetWindowThreadProcessId(IntPtr hWnd, ref uint processId) => 0;

        public static string GetWindowClassName(IntPtr hWnd) => string.Empty;

        public static IntPtr GetWindow(IntPtr hWnd, uint uCmd) => IntPtr.Zero;

        /// <summary>There is no window to show or hide: false, as Win32 answers for a hidden/invalid window.</summary>
        public static bool ShowWindow(IntPtr hWnd, int nCmdShow) => false;

        /// <summary>No window receives the message, so the answer is 0.</summary>
        public static IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) => IntPtr.Zero;

        /// <summary>Nothing foreign to repaint; the plug-in's own WinForms views repaint themselves.</summary>
        public static bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, bool bErase) => true;
    }
}
