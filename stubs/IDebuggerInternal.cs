// Stand-in for Visual Studio's internal debugger interfaces IDebuggerInternal10 and
// IDebuggerInternal11, which no package registry serves. It declares only the property this
// extension calls; in Visual Studio the shell debugger service is the object behind them.
using Microsoft.VisualStudio.Debugger.Interop;

namespace IxreLix {
  public interface IDebuggerInternal10 {
    IDebugStackFrame2 CurrentStackFrame { get; }
  }
  public interface IDebuggerInternal11 {
    IDebugStackFrame2 CurrentStackFrame { get; }
  }
}
