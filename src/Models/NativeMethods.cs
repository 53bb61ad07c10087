/*
 * Declares native entry points: two User32 window functions, for showing a window (with
 * SW_SHOWNORMAL) and bringing it to the foreground, and two HexLib exports, each taking an input
 * and an output file path and returning an int.
 */
using System;
using System.Runtime.InteropServices;

namespace R4180LkUpdateWzd.Models
{
    static class NativeMethods
    {
        [DllImport("User32.dll")]
        public static extern int ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("User32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        public const int SW_SHOWNORMAL = 1;

        [DllImport("HexLib", EntryPoint = "hexmain")]
        public static extern int hexmain(string a_infile, string a_outfile);

        [DllImport("HexLib32", EntryPoint = "hexmain32")]
        public static extern int hexmain32(string a_infile, string a_outfile);
    }
}
