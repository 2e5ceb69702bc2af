/*
 * Holds a string extension that keeps the tail of a string, and a wrapper that presents a raw
 * window handle as a Windows Forms IWin32Window.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Forms;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Tagging;

namespace IxreLix {
  internal static class Misc {
    //****************
    //* Extensions
    // Returns the last iMaxLength characters of sValue
    public static string Right(this string sValue, int iMaxLength) {
      // Null or empty input returns an empty string, never null. For example, Right("abcdef", 3)
      // gives "def", and Right("ab", 3) returns "ab" unchanged. A negative iMaxLength makes
      // Substring throw ArgumentOutOfRangeException.
      if (string.IsNullOrEmpty(sValue))
        sValue = string.Empty;
      else if (sValue.Length > iMaxLength)
        sValue = sValue.Substring(sValue.Length - iMaxLength, iMaxLength);
      return sValue;
    }
  }

  ///<summary>
  /// Handle wrapper for control handle
  /// <para>
  /// Implements <see cref="IWin32Window"/>
  /// </para>
  ///</summary>
  class HandleRef : System.Windows.Forms.IWin32Window {
    /// <summary>
    /// The handle is stored exactly as given and is never checked or released here.
    /// </summary>
    private IntPtr _hwnd;
    public HandleRef(IntPtr handle) { _hwnd = handle; }
    public IntPtr Handle { get { return _hwnd; } }
  }
}
