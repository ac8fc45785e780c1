/*
 * Imports Win32 PostMessage, which queues a message for a window and returns without waiting for
 * it.
 */
using System;
using System.Runtime.InteropServices;

namespace MivoTix.Revit.Addin;

/// <summary>The Win32 calls the add-in makes.</summary>
internal static class NativeMethods
{
    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
