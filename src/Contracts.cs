/*
 * Declares the interop contracts for the debugger: two COM interfaces bound through IUnknown
 * vtables, one struct with a fixed native layout, and four enums. IBreakpoint exposes a
 * breakpoint's code context, kind, parent, enabled flag and children. Because Parent returns
 * another IBreakpoint and Children returns an array, a caller can walk a breakpoint hierarchy in
 * both directions. IBreakpointEvents carries a single change notification. These declarations hold
 * no state and need no call order; they only fix the signatures, layouts and numbers that managed
 * callers and the native objects must share.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace IxreLix {

    /// <summary>
    /// ComImport with InterfaceIsIUnknown makes the runtime call members by vtable slot, in
    /// declaration order after the IUnknown methods. The GUID must equal the native interface's
    /// IID, or the cast that asks QueryInterface for it fails.
    /// </summary>
    [ComImport, Guid("405E9EA6-4CD0-404C-927F-477BF8E09696"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBreakpointEvents {
        /// <summary>
        /// PreserveSig returns the raw HRESULT as an int instead of turning a failure code into an
        /// exception, so callers must test the value themselves. The MethodImpl flags mark this as
        /// a runtime-supplied COM stub with no managed body.
        /// </summary>
        [PreserveSig] [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)] int Changed();
    }
    /// <summary>
    /// Sequential layout with Pack = 8 keeps moniker before position, with at most 8-byte
    /// alignment. Reordering or retyping either field changes the native layout both sides depend
    /// on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    public struct DataTipIdentity {
      /// <summary>
      /// Marshaled as a BSTR, so native code receives a length-prefixed wide string from the COM
      /// allocator rather than a plain char pointer.
      /// </summary>
      [MarshalAs(UnmanagedType.BStr)] public string moniker;
      public uint position;
    }
    /// <summary>
    /// Each member is the previous one plus one, so the values run from Edit_Location 0 to
    /// Edit_Export 6. Inserting a member in the middle renumbers every member after it.
    /// </summary>
    public enum BREAKPOINT_EDIT_OPERATION {
      Edit_Location   = 0,
      Edit_Condition  = Edit_Location  + 1,
      Edit_HitCount   = Edit_Condition + 1,
      Edit_Constraint = Edit_HitCount  + 1,
      Edit_Action     = Edit_Constraint+ 1,
      Edit_Labels     = Edit_Action    + 1,
      Edit_Export     = Edit_Labels    + 1
    };
    /// <summary>
    /// Chained the same way: NONE 0, IS_ENABLED 1, IS_CONDITION 2, IS_HIT_COUNT 3, IS_CONSTRAINTS
    /// 4, IS_ACTION 5. These are sequential values, not bit flags, so combining them with OR gives
    /// another member's number, not a set.
    /// </summary>
    public enum BREAKPOINT_FILTER_TYPE
    {
      NONE         = 0,
      IS_ENABLED   = 1,
      IS_CONDITION = IS_ENABLED   + 1,
      IS_HIT_COUNT = IS_CONDITION + 1,
      IS_CONSTRAINTS = IS_HIT_COUNT+ 1,
      IS_ACTION    = IS_CONSTRAINTS + 1
    };

    /// <summary>
    /// Every option is the previous one plus one, starting from zero, so each value equals its
    /// position in the list. For example, Option_EnableILInterpreterLive is 27 and
    /// Option_CheckRDTForFilesFirst is 117. Adding, removing or moving any member shifts the number
    /// of every member below it.
    /// </summary>
    public enum DEBUGGER_OPTIONS
    {
      Option_ConfirmDeleteAllBreakpoints = 0,
      Option_StopAllProcesses =Option_ConfirmDeleteAllBreakpoints +  1,
      Option_StopOnExceptionCrossingManagedBoundary = Option_StopAllProcesses + 1,
      Option_EnableAddressLevelDebugging                      = Option_StopOnExceptionCrossingManagedBoundary + 1,
      Option_ShowDisassemblyWhenNoSource                      = Option_EnableAddressLevelDebugging + 1,
      Option_EnableBreakpointConstraints                      = Option_ShowDisassemblyWhenNoSource + 1,
      Option_UseExceptionHelper                               = Option_EnableBreakpointConstraints + 1,
      Option_AutoUnwindOnException                            = Option_UseExceptionHelper + 1,
      Option_JustMyCode                                       = Option_AutoUnwindOnException + 1,
      Option_ShowNonPublicMembers                             = Option_JustMyCode + 1,
      Option_WarnIfNoUserCodeOnLaunch                         = Option_ShowNonPublicMembers + 1,
      Option_FrameworkSourceStepping                          = Option_WarnIfNoUserCodeOnLaunch + 1, 
      Option_WarnAboutSymbolCacheDuringRemoteManagedDebugging = Option_FrameworkSourceStepping + 1, 
      Option_EnableStepFiltering                              = Option_WarnAboutSymbolCacheDuringRemoteManagedDebugging + 1,
      Option_WarnOnStepFilter                                 = Option_EnableStepFiltering + 1,
      Option_AllowImplicitFuncEval                            = Option_WarnOnStepFilter + 1,  
      Option_AllowToString                                    = Option_AllowImplicitFuncEval + 1,  
      Option_UseSourceServer                                  = Option_AllowToString + 1,
      Option_ShowSourceServerDiagnostics                      = Option_UseSourceServer + 1,
      Option_AlwaysColorMarkerText                            = Option_ShowSourceServerDiagnostics + 1,
      Option_UseDocumentChecksum                              = Option_AlwaysColorMarkerText + 1,
      Option_OutputToImmediate                                = Option_UseDocumentChecksum + 1,
      Option_ShowRawStructures                                = Option_OutputToImmediate + 1,
      Option_DisableJITOptimization                           = Option_ShowRawStructures + 1,
      Option_ShowNoSymbolsDialog                              = Option_DisableJITOptimization + 1, 
      Option_ShowScriptDebuggingDisabledDialog                = Option_ShowNoSymbolsDialog + 1, 
      Option_EnableILInterpreterMinidump                      = Option_ShowScriptDebuggingDisabledDialog + 1, 
      Option_EnableILInterpreterLive                          = Option_EnableILInterpreterMinidump + 1, 
  
      /// <summary>
      /// The blank line does not restart numbering; Option_HexDisplay chains from the previous
      /// member and is 28.
      /// </summary>
      Option_HexDisplay = Option_EnableILInterpreterLive + 1,
      Option_HexInput = Option_HexDisplay + 1,
      Option_MapClientBreakpoints = Option_HexInput + 1,
      Option_AddUnmappedBreakpointAtMappedLocation = Option_MapClientBreakpoints + 1,
      Option_StepIntoOnRestart = Option_AddUnmappedBreakpointAtMappedLocation + 1,
      
      Option_ENCEnable = Option_StepIntoOnRestart + 1,
      Option_ENCApplyChangesOnContinue = Option_ENCEnable + 1,
      Option_ENCWelcome = Option_ENCApplyChangesOnContinue + 1,
      Option_ENCStaleCodeWarning = Option_ENCWelcome + 1,  
      Option_ENCPrecompile = Option_ENCStaleCodeWarning + 1,
      Option_ENCRelink = Option_ENCPrecompile + 1,
      Option_NOENCAllowEdits = Option_ENCRelink + 1,  
      Option_NOENCIgnore = Option_NOENCAllowEdits + 1,
      Option_NOENCRebuild = Option_NOENCIgnore + 1, 
      Option_ENCEnableWhenRemoteDebugging = Option_NOENCRebuild + 1,
      Option_ConfirmFoundFiles = Option_ENCEnableWhenRemoteDebugging + 1,
      Option_DisasmLineNumbers = Option_ConfirmFoundFiles + 1, 
      Option_ModulesShowAll = Option_DisasmLineNumbers + 1, 
      Option_UseCodeSense = Option_ModulesShowAll + 1, 
      Option_DisasmFields = Option_UseCodeSense + 1,
      Option_CallStackViewOptions = Option_DisasmFields + 1, 
      Option_ShowExternalCode = Option_CallStackViewOptions + 1, 
      Option_SourceStepUnit = Option_ShowExternalCode + 1, 
      Option_DisasmStepUnit = Option_SourceStepUnit + 1, 
      Option_CrossThreadCallStack = Option_DisasmStepUnit + 1, 
      Option_ShowOnlyFlaggedThreads = Option_CrossThreadCallStack + 1, 
      Option_ConcurrencySupport = Option_ShowOnlyFlaggedThreads + 1, 
      Option_GuessAtThreadNames = Option_ConcurrencySupport + 1, 
      Option_ShowOtherThreadIpMarkers = Option_GuessAtThreadNames + 1, 
      Option_ShowThreadCategory = Option_ShowOtherThreadIpMarkers + 1, 
  
      Option_SaveRemoteDumps = Option_ShowThreadCategory + 1,
      
      /// <summary>
      /// The timeout and timer group runs from 59 here to 75 at Option_DelayTreeGridPaintOnBreak.
      /// </summary>
      Option_LongEvalTimeout = Option_SaveRemoteDumps + 1,
      Option_NormalEvalTimeout = Option_LongEvalTimeout + 1, 
      Option_QuickwatchTimeout = Option_NormalEvalTimeout + 1, 
      Option_DataTipTimeout = Option_QuickwatchTimeout + 1, 
      Option_AutosReturnValsTimeout = Option_DataTipTimeout + 1, 
      Option_AutosRegistersTimeout = Option_AutosReturnValsTimeout + 1, 
      Option_LocalsTimeout = Option_AutosRegistersTimeout + 1, 
      Option_RegistersTimeout = Option_LocalsTimeout + 1, 
      Option_AddressExpressionTimeout = Option_RegistersTimeout + 1, 
      Option_ScriptDocsTimeout = Option_AddressExpressionTimeout + 1, 
      Option_ImmediateWindowTimeout = Option_ScriptDocsTimeout + 1, 
      Option_SetValueTimeout = Option_ImmediateWindowTimeout + 1, 
      Option_TreeGridRePaintTimer = Option_SetValueTimeout + 1,
      Option_TreeGridBusyPaintTimer = Option_TreeGridRePaintTimer + 1,
      Option_ModulesWindowUpdateTimer = Option_TreeGridBusyPaintTimer + 1,
      Option_TreeGridDelayOnEnterTimer = Option_ModulesWindowUpdateTimer + 1,
      Option_DelayTreeGridPaintOnBreak = Option_TreeGridDelayOnEnterTimer + 1,
      
      Option_ShowNonprintableCharsAsGlyphs = Option_DelayTreeGridPaintOnBreak + 1,
      Option_ShowSystemProcesses = Option_ShowNonprintableCharsAsGlyphs + 1,
      Option_ShowProcessesFromAllSessions = Option_ShowSystemProcesses + 1,
      Option_EnhancedDataTips = Option_ShowProcessesFromAllSessions + 1,
      Option_DataTipDismissalSensitivity = Option_EnhancedDataTips + 1,
      Option_DataTipKeyboardDismissal = Option_DataTipDismissalSensitivity + 1,
      Option_UserSpecifiedEngines = Option_DataTipKeyboardDismissal + 1,
  
      /// <summary>
      /// The remaining options run from 83 here to 117.
      /// </summary>
      Option_OutputOnException = Option_UserSpecifiedEngines + 1, 
      Option_OutputOnStepFilter = Option_OutputOnException + 1, 
      Option_OutputOnModuleLoad = Option_OutputOnStepFilter + 1, 
      Option_OutputOnModuleUnload = Option_OutputOnModuleLoad + 1, 
      Option_OutputOnModuleSymbolSearch = Option_OutputOnModuleUnload + 1, 
      Option_OutputOnProcessDestroy = Option_OutputOnModuleSymbolSearch + 1, 
      Option_OutputOnThreadDestroy = Option_OutputOnProcessDestroy + 1, 
      Option_OutputOnOutputDebugString = Option_OutputOnThreadDestroy + 1, 
      Option_OutputOnDebuggerMessage = Option_OutputOnOutputDebugString + 1, 
      Option_VariableWindowIcons = Option_OutputOnDebuggerMessage + 1, 
      Option_DisableAttachSecurityWarning = Option_VariableWindowIcons + 1,
      Option_LoadDllExports = Option_DisableAttachSecurityWarning + 1,
      Option_NativeRPC = Option_LoadDllExports + 1,
      Option_AllowSideEffectEval = Option_NativeRPC + 1,
      Option_LoadSymbolsWhenSettingsChanged = Option_AllowSideEffectEval + 1, 
      Option_SymbolUseExcludeList = Option_LoadSymbolsWhenSettingsChanged + 1, 
      Option_SymbolsAlwaysLoadAdjacent = Option_SymbolUseExcludeList + 1, 
      Option_DontForceCacheOnManualLoad = Option_SymbolsAlwaysLoadAdjacent + 1, 
      Option_SymbolUseMSSymbolServers = Option_DontForceCacheOnManualLoad + 1,
      Option_AutoLoadFromSymbolPath = Option_SymbolUseMSSymbolServers + 1, 
      Option_OneClickEdit = Option_AutoLoadFromSymbolPath + 1,
      Option_OfferArrayExpansion = Option_OneClickEdit + 1,
      Option_VariableWindowPromptOnLargeExpansion = Option_OfferArrayExpansion + 1,
      Option_VariableWindowMaxSupportedChildren = Option_VariableWindowPromptOnLargeExpansion + 1,
      Option_PromptToAddSourceToIgnoreList = Option_VariableWindowMaxSupportedChildren + 1,
      Option_OwnerDrawDebugLocationToolbar = Option_PromptToAddSourceToIgnoreList + 1,
      Option_EnableSelectedBreakpointHighlight = Option_OwnerDrawDebugLocationToolbar + 1,
      Option_DisableUniscribe = Option_EnableSelectedBreakpointHighlight + 1,
      Option_ShowParallelStacksBottomUp = Option_DisableUniscribe + 1,
      Option_ThreadsWindowGroupingColumn = Option_ShowParallelStacksBottomUp + 1,
      Option_ThreadsWindowVisibleColumns = Option_ThreadsWindowGroupingColumn + 1,
      Option_ThreadsWindowShowTipWhenCallStackExpanded = Option_ThreadsWindowVisibleColumns + 1,
      Option_AllowDesignModePinning = Option_ThreadsWindowShowTipWhenCallStackExpanded + 1,
      Option_CallStackParamToString = Option_AllowDesignModePinning + 1,
      Option_CheckRDTForFilesFirst = Option_CallStackParamToString + 1,
      /// <summary>
      /// LastOption is one past the final option. Its value is 118, which equals the number of
      /// options, so it works as an exclusive upper bound when looping from zero.
      /// </summary>
      LastOption = Option_CheckRDTForFilesFirst + 1 };

    /// <summary>
    /// Values here are written explicitly, so reordering these members does not renumber them.
    /// EBreakpointType_LAST (6) is one past BreakpointGroup.
    /// </summary>
    public enum EBreakpointType {
        /// <summary>
        /// Zero is also the default of an unassigned EBreakpointType field, so such a field reads
        /// as NoBreakpointType.
        /// </summary>
        NoBreakpointType = 0,
        PendingBreakpoint = 1,
        BoundBreakpoint = 2,
        ErrorBreakpoint = 3,
        WarningBreakpoint = 4,
        BreakpointGroup = 5,
        EBreakpointType_LAST = 6
    }

    /// <summary>
    /// Bound through IUnknown, so the five getters occupy vtable slots in declaration order, and
    /// the DispId values play no part in these calls. Reordering or inserting members shifts every
    /// later slot.
    /// </summary>
    [ComImport, Guid("17AE185F-980F-4262-A3F0-0D3DEB2CF79A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBreakpoint {
        /// <summary>
        /// The runtime wraps the returned COM pointer so it can be used as IDebugCodeContext2.
        /// </summary>
        [DispId(0x60020000)]
        IDebugCodeContext2 CodeContext {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// ComAliasName only records the native type name; the value still crosses as the enum's
        /// underlying int.
        /// </summary>
        [DispId(0x60020001)]
        [ComAliasName("Microsoft.VisualStudio.Debugger.Interop.Internal.EBreakpointType")]
        EBreakpointType Type {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: ComAliasName("Microsoft.VisualStudio.Debugger.Interop.Internal.EBreakpointType")]
            get;
        }

        /// <summary>
        /// Returns the same interface type, so a caller can climb the hierarchy one level per call.
        /// </summary>
        [DispId(0x60020002)]
        IBreakpoint Parent {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Exposed as an int rather than a bool, so callers test it against zero.
        /// </summary>
        [DispId(0x60020003)]
        int IsEnabled {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }

        /// <summary>
        /// Returned as an untyped System.Array, so callers must cast its elements themselves.
        /// </summary>
        [DispId(0x60020004)]
        Array Children {
            [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            get;
        }
    };
}
