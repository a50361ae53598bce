// Stand-in for WPF's System.Windows.Input.Keyboard and Key (PresentationCore), which Mono lacks. IsKeyDown asks
// the X server for the key's state through libX11; with no display, no key is down.
using System;
using System.Runtime.InteropServices;

namespace System.Windows.Input
{
    public enum Key
    {
        P = 59
    }

    public static class Keyboard
    {
        private static bool s_opened;
        private static IntPtr s_display = IntPtr.Zero;

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern UIntPtr XStringToKeysym(string name);

        [DllImport("libX11.so.6")]
        private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);

        [DllImport("libX11.so.6")]
        private static extern int XQueryKeymap(IntPtr display, byte[] keys);

        public static bool IsKeyDown(Key key)
        {
            if (!s_opened)
            {
                s_opened = true;
                s_display = XOpenDisplay(null);
            }
            if (s_display == IntPtr.Zero)
            {
                return false;
            }
            byte code = XKeysymToKeycode(s_display, XStringToKeysym(key.ToString().ToLowerInvariant()));
            byte[] keys = new byte[32];
            XQueryKeymap(s_display, keys);
            return code != 0 && (keys[code / 8] & (1 << (code % 8))) != 0;
        }
    }
}
