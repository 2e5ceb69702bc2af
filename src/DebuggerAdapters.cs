/*
 * Two adapters expose the current stack frame through one shared interface. Each one stores the
 * debugger object it is given and forwards CurrentStackFrame reads to it.
 */
namespace IxreLix {
  public class DebuggerInternal11Adapter : IDebuggerInternalAdapter {
    private readonly IDebuggerInternal11 _internalDebugger;
    public DebuggerInternal11Adapter(IDebuggerInternal11 debugger)  { _internalDebugger = debugger; }
    public Microsoft.VisualStudio.Debugger.Interop.IDebugStackFrame2 CurrentStackFrame { get { return _internalDebugger.CurrentStackFrame; } }
  }
  public class DebuggerInternal10Adapter : IDebuggerInternalAdapter {
    private readonly IDebuggerInternal10 _internalDebugger;
    public DebuggerInternal10Adapter(IDebuggerInternal10 debugger) { _internalDebugger = debugger; }
    public Microsoft.VisualStudio.Debugger.Interop.IDebugStackFrame2 CurrentStackFrame { get { return _internalDebugger.CurrentStackFrame; } }
  }
}
