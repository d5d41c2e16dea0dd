/*
 * Exposes a WPF window's native handle so WinForms dialogs can use it as their owner.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;

namespace ModemInstaller;

internal sealed class Win32Owner : System.Windows.Forms.IWin32Window
{
    /// <summary>
    /// The handle is read once here, so create this after the window's handle exists.
    /// </summary>
    public Win32Owner(Window w) => Handle = new WindowInteropHelper(w).Handle;
    public nint Handle { get; }
}
