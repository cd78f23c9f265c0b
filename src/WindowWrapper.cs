/*
 * Wraps a raw window handle in an IWin32Window, which Windows Forms calls accept in place of a
 * form.
 */
using System;
using System.Windows.Forms;

namespace RendaVex
{
    internal class WindowWrapper : IWin32Window
    {
        private IntPtr _hwnd;

        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle => _hwnd;
    }
}
