namespace IxreLix {
  /// <summary>
  /// What the package needs from the debugger, whichever version of it is behind the adapter.
  /// </summary>
  public interface IDebuggerInternalAdapter {
    Microsoft.VisualStudio.Debugger.Interop.IDebugStackFrame2 CurrentStackFrame { get; }
  }
}
