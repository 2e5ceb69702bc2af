/*
 * Exposes a raw window handle through the WinForms IWin32Window interface.
 */
using System;
using System.Windows.Forms;

namespace IxreLix
{
	internal class Win32Window : IWin32Window
	{
		private readonly IntPtr _handle;

		public Win32Window(IntPtr handle)
		{
			_handle = handle;
		}

		public IntPtr Handle
		{
			get { return _handle; }
		}
	}
}
