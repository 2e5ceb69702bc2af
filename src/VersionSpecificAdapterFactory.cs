using System;

namespace IxreLix {
  /// <summary>
  /// Factory that adapts the debugger implementations to a common interface for the common files 
  /// </summary>
  public class VersionSpecificAdapterFactory {
    public static IDebuggerInternalAdapter AdaptDebuggerInternal(Object debugger) {
      // Only the major version decides. A major version of 11 or higher uses the 11 adapter, 10
      // uses the 10 adapter, and anything lower throws.
      var version = new Version( Helpers.GetDte().Version);
      // The cast throws InvalidCastException if the debugger object does not implement the
      // expected interface.
      if (version.Major >= 11) return new DebuggerInternal11Adapter((IDebuggerInternal11)debugger);
      if (version.Major == 10) return new DebuggerInternal10Adapter((IDebuggerInternal10)debugger);
      
      throw new NotSupportedException(Protection.Decode("T2 Jsbl plGUxt bl1 iaBl vXmtsYmhnGQ..") +  version + Protection.Decode("GW JsG Wdob Rlsbm lpaGttXl0n"));
    }
  }
}
