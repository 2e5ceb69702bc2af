/*
 * Callbacks a watch display receives: dirty expressions at a position, leaving break mode, tag
 * removal and reset.
 */
using Microsoft.VisualStudio.Debugger.Interop;


namespace IxreLix
{
	internal interface IWatchDisplay
	{
		bool WantsLocals();
		void OnExpressionsDirty(uint LineNumber, uint Column, IDebugExpressionContext2 expressionContext, LocalVariable[] localVariables);

		void OnExitBreakMode();
		void RemoveAllTags();
		void HardReset();
	}
}
