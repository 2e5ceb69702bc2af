/*
 * Declares a service class, with SID_InlineWatchEnsurePackageService and IInlineWatchEnsurePackage
 * as its bases, whose GetSomething returns 1, alongside an empty PackageMarker class.
 */
using System.ComponentModel.Design;
using Microsoft.Win32;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;

namespace IxreLix
{
  internal class InlineWatchEnsurePackageService : SID_InlineWatchEnsurePackageService, IInlineWatchEnsurePackage
  {
    /// <summary>
    /// Returns a constant and reads no state.
    /// </summary>
    public int GetSomething() { return 1; }
  }

  internal class PackageMarker
  {
  }
}
