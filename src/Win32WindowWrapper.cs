using System;
using System.Windows.Forms;

namespace IxnoVia
{
    /// <summary>
    /// Wraps a raw window handle, such as Word's main window, so a form can be shown owned by it.
    /// </summary>
    internal sealed class Win32WindowWrapper : IWin32Window
    {
        public Win32WindowWrapper(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }
    }
}
