using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Timer = System.Windows.Forms.Timer;

namespace IxreLix
{
	/// <summary>
	/// The package Visual Studio loads. It passes the debugger's break, run and design events on
	/// to the displays (one value tagger per open file) and holds the extension's session state.
	/// </summary>
	[PackageRegistration(UseManagedResourcesOnly = true)]
	[ProvideAutoLoad(UIContextGuids80.SolutionExists)]
	[ProvideAutoLoad(UIContextGuids80.Debugging)]
	[ProvideService(typeof(SID_InlineWatchEnsurePackageService))]
	[Guid(GuidList.PackageGuidString)]
	public sealed class IxreLixPackage : Package
	{
		public static IxreLixPackage Instance { get; private set; }

		/// <summary>
		/// True once the extension is off for this session: after a fatal report, or when the user
		/// ticked the crash dialog's checkbox.
		/// </summary>
		public static bool exception_encountered
		{
			get { return CrashDlg.suppressDlgs; }
		}

		/// <summary>
		/// Where a test harness reads the text of the file with the shown values (ValueTagger).
		/// </summary>
		internal readonly NamedPipeClientStream QAPipe = new NamedPipeClientStream(".", "inline-values-qa", PipeDirection.Out);

		static Guid guidFilterLocals = new Guid("b200f725-e725-4c53-b36a-1ec27aef12ef");

		readonly Dictionary<string, IWatchDisplay> displays = new Dictionary<string, IWatchDisplay>(StringComparer.OrdinalIgnoreCase);
		// Kept in a field: a COM event source that nothing references is collected, and its
		// handlers stop firing.
		DebuggerEvents debuggerEvents;
		bool lateInitDone;
		bool inBreakMode;
		Timer kickTimer;

		public IxreLixPackage()
		{
			Instance = this;
		}

		protected override void Initialize()
		{
			base.Initialize();
			new Logger();
			try
			{
				((IServiceContainer)this).AddService(typeof(SID_InlineWatchEnsurePackageService), new InlineWatchEnsurePackageService(), true);
				Settings.Load();
				Settings.CheckTrial(true, true);
			}
			catch (Exception e)
			{
				Logger.Write(e.ToString());
				CrashDlg.ShowFatal(e);
			}
		}

		/// <summary>
		/// Connects to the DTE and the debugger's events. Called before first use, from the tagger
		/// provider and Helpers.GetDte; only the first call does the work.
		/// </summary>
		internal void LateInit()
		{
			if (lateInitDone)
				return;
			lateInitDone = true;
			var dte = GetService(typeof(SDTE)) as DTE2;
			Helpers.SetDte(dte);
			debuggerEvents = dte.Events.DebuggerEvents;
			debuggerEvents.OnEnterBreakMode += OnEnterBreakMode;
			debuggerEvents.OnEnterRunMode += OnEnterRunMode;
			debuggerEvents.OnEnterDesignMode += OnEnterDesignMode;
			// The first display may only be created once the debugger has already stopped.
			inBreakMode = dte.Debugger.CurrentMode == dbgDebugMode.dbgBreakMode;
		}

		void OnEnterBreakMode(dbgEventReason reason, ref dbgExecutionAction executionAction)
		{
			inBreakMode = true;
			if (exception_encountered)
				return;
			try
			{
				UpdateDisplay();
			}
			catch (Exception ex)
			{
				ShowExceptionMsg(ex);
			}
		}

		void OnEnterRunMode(dbgEventReason reason)
		{
			inBreakMode = false;
			if (exception_encountered)
				return;
			try
			{
				foreach (var display in new List<IWatchDisplay>(displays.Values))
					display.OnExitBreakMode();
			}
			catch (Exception ex)
			{
				ShowExceptionMsg(ex);
			}
		}

		void OnEnterDesignMode(dbgEventReason reason)
		{
			inBreakMode = false;
			if (exception_encountered)
				return;
			try
			{
				DisableWatches();
			}
			catch (Exception ex)
			{
				ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// The break handling: hands the current statement, its expression context and, when
		/// wanted, the frame's locals to the display of the file the debugger stopped in.
		/// </summary>
		void UpdateDisplay()
		{
			if (!Settings.isEnabled || Settings.trialExpired || exception_encountered)
				return;
			var frame = VersionSpecificAdapterFactory.AdaptDebuggerInternal(GetService(typeof(SVsShellDebugger))).CurrentStackFrame;
			IDebugDocumentContext2 documentContext;
			if (frame == null || frame.GetDocumentContext(out documentContext) != VSConstants.S_OK || documentContext == null)
				return;
			string fileName;
			var begin = new TEXT_POSITION[1];
			var end = new TEXT_POSITION[1];
			IWatchDisplay display;
			IDebugExpressionContext2 expressionContext;
			if (documentContext.GetName(enum_GETNAME_TYPE.GN_FILENAME, out fileName) != VSConstants.S_OK
				|| documentContext.GetStatementRange(begin, end) != VSConstants.S_OK
				|| !displays.TryGetValue(fileName, out display)
				|| frame.GetExpressionContext(out expressionContext) != VSConstants.S_OK)
				return;
			var locals = display.WantsLocals() ? GetLocals(frame) : new LocalVariable[0];
			display.OnExpressionsDirty(begin[0].dwLine, begin[0].dwColumn, expressionContext, locals);
		}

		static LocalVariable[] GetLocals(IDebugStackFrame2 frame)
		{
			var locals = new List<LocalVariable>();
			uint count;
			IEnumDebugPropertyInfo2 properties;
			if (frame.EnumProperties(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME, 10, ref guidFilterLocals, 250, out count, out properties) == VSConstants.S_OK
				&& properties != null)
			{
				var info = new DEBUG_PROPERTY_INFO[1];
				uint fetched;
				while (properties.Next(1, info, out fetched) == VSConstants.S_OK && fetched == 1)
					locals.Add(new LocalVariable() { Name = info[0].bstrName, IsShown = true, Line = 0 });
			}
			return locals.ToArray();
		}

		internal void RegisterDisplay(string filePath, IWatchDisplay display)
		{
			displays[filePath] = display;
			FileTabManager.first_file_has_been_restored = true;
		}

		internal void UnregisterDisplay(string filePath)
		{
			displays.Remove(filePath);
		}

		/// <summary>
		/// Repeats the break handling once, after the given time, if the debugger is still stopped.
		/// A new kick replaces one that is still waiting.
		/// </summary>
		internal void Kick(int milliseconds)
		{
			if (kickTimer != null)
				kickTimer.Dispose();
			kickTimer = new Timer();
			kickTimer.Interval = milliseconds;
			kickTimer.Tick += OnKickTimerTick;
			kickTimer.Enabled = true;
		}

		void OnKickTimerTick(object sender, EventArgs e)
		{
			((Timer)sender).Dispose();
			if (sender == kickTimer)
				kickTimer = null;
			if (exception_encountered)
				return;
			try
			{
				if (inBreakMode)
					UpdateDisplay();
			}
			catch (Exception ex)
			{
				ShowExceptionMsg(ex);
			}
		}

		internal void EnableWatches()
		{
			if (inBreakMode)
				UpdateDisplay();
		}

		internal void DisableWatches()
		{
			foreach (var display in new List<IWatchDisplay>(displays.Values))
				display.RemoveAllTags();
		}

		/// <summary>
		/// After a change of the display rules: every display forgets its values and lexes its file
		/// again, then the current stop is shown anew.
		/// </summary>
		internal void RefreshWatches()
		{
			foreach (var display in new List<IWatchDisplay>(displays.Values))
				display.HardReset();
			if (inBreakMode)
				UpdateDisplay();
		}

		public static void ShowExceptionMsg(Exception e)
		{
			Logger.Write(e.ToString());
			CrashDlg.Show(e);
		}
	}
}
