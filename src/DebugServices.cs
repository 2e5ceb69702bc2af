namespace IxreLix
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Microsoft.VisualStudio.Debugger.Interop;
  using System.Windows.Forms;

  internal class LocalVariableInfo
  {
    // Variable name
    public string Name;

    // Variable is prohibited from having a watch
    public bool IsProhibited;

    // Change ID
    public int ChangeId; 
  }

  internal class ActiveStatementInfo
  {
    // Start/Stop line numbers of the active statement
    public int StartLine;

    public int EndLine;

    /// <summary>
    /// Keyed by variable name and created with the object, so it starts empty, not null.
    /// </summary>
    public Dictionary<string, LocalVariableInfo> Variables = new Dictionary<string, LocalVariableInfo>();
  }

  internal interface IExpressionListener
  {
    // Whether local variables should be supplied
    bool WantsLocals();

    // Called when the highlight expressions should be refreshed
    void OnExpressionsDirty(uint LineNumber, uint Column, IDebugExpressionContext2 expressionContext, LocalVariableInfo[] localVariables);

    // Called when the debugger leaves break mode
    void OnExitBreakMode();

    void RemoveAllTags();
    void HardReset();
  }

  /// <summary>
  /// Lets a raw native handle be passed where Windows Forms expects an IWin32Window, such as a
  /// dialog owner. The wrapper only holds the handle and never releases it.
  /// </summary>
  internal class Win32WindowWrapper : IWin32Window
  {
    public Win32WindowWrapper(IntPtr handle)
    {
      this.handle = handle;
    }

    public IntPtr Handle
    {
      get 
      {
        return this.handle; 
      }
    }

    private IntPtr handle;
  }
}
