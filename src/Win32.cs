/*
 * Thin user32 bindings for showing a window without activating it and for flashing it.
 */
using System;
using System.Runtime.InteropServices;

namespace LorbeNex;

static class Win32
{
    [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int command);
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FlashInfo info);

    public const int SwShowNoActivate = 4;

    public static void Flash(IntPtr hwnd)
    {
        // Size must carry the struct's marshalled byte size for FlashWindowEx to accept it.
        FlashInfo i = new() { Size = (uint)Marshal.SizeOf<FlashInfo>(), Window = hwnd,
            Flags = 14, Count = 0, Timeout = 0 };
        FlashWindowEx(ref i);
    }

    private struct FlashInfo
    {
        /// <summary>
        /// The field order is the native layout passed by reference, so it must not be reordered.
        /// </summary>
        public uint Size; public IntPtr Window; public uint Flags; public uint Count; public uint Timeout;
    }
}
