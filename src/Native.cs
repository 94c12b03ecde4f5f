/*
 * Imports user32 PostMessage, which queues a window message and returns without waiting.
 */
using System;
using System.Runtime.InteropServices;

namespace LanviLia
{
    internal static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr window, int message, IntPtr w, IntPtr l);
    }
}
