/*
 * Shows debugger values inline for one editor buffer. When the debugger stops, OnExpressionsDirty
 * works out the line range of the enclosing function. On the first stop, or after a reset, it also
 * breaks those lines into watch expressions held in _cache, then starts an evaluation that runs in
 * short dispatcher slices. EvaluatePending asks the debug engine for each cached expression,
 * copies the results into the cache and raises TagsChanged for the affected lines. GetTags then
 * re-tokenizes those lines and places a ValueTag after each expression that has a value. Leaving
 * break mode starts a timer that first marks the values stale and later removes them all.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.VisualStudio.Text.Editor;
using System.Text.RegularExpressions;
using EnvDTE80;
using System.Globalization;
using System.Windows.Threading;
using EnvDTE;
using System.Text;

namespace IxreLix
{
	/// <summary>
	/// Works as the editor tagger for ValueTag, as a watch display the package registers under the
	/// file path, and as a disposable that owns the stale timer.
	/// </summary>
	internal class LegacyValueTagger : ITagger<ValueTag>, IWatchDisplay, IDisposable
	{
		/// <summary>
		/// Matched against the whole text of the line where a single identifier is first cached;
		/// the result is kept in WatchItem.firstLineMatched.
		/// </summary>
		private static Regex AssignmentPattern = new Regex(Protection.Decode("V1VsJF9oa1VsI1Uh"));
		public static InlineWatchCommon ProviderTag = new InlineWatchCommon();

		/// <summary>
		/// The last line this tagger sent over the pipe.
		/// </summary>
		private int _lastSentLine = -1;
		/// <summary>
		/// Used by EvaluateExpression: when it fails to match, the raw debugger value is used; when
		/// group 1 matches, that group is shown only if Settings.showRawPointers is set.
		/// </summary>
		private static Regex DecoratedValuePattern = new Regex(Protection.Decode("ISlxVCk mMlomX1l WJFVsIy I4VXQhODMnIzYnIzZ1VSdVJ1UnVXYi"));
		/// <summary>
		/// Built with useUserOverride false, so the decimal separator GetDisplayText looks for does
		/// not change with the user's regional settings.
		/// </summary>
		private static NumberFormatInfo NumberFormat = new CultureInfo(Protection.Decode("X mcmTkw."), false).NumberFormat;
		/// <summary>
		/// Case-insensitive; used only for values wider than Settings.maxWidth, where group 1 is
		/// re-wrapped before the final truncation.
		/// </summary>
		private static Regex ShortStringPattern = new Regex(Protection.Decode("V1V0 VWwjVFom c1hW VFomc ykmMlhWI1 VsI zZVbCM hV Fc2V iR1G1RXG1YjG yJVbCNVdlVsIx0."), RegexOptions.IgnoreCase);
		/// <summary>
		/// Collapses spacing inside the type name before a value that only repeats its type is
		/// recognised and dropped.
		/// </summary>
		private static Regex TypeSpacingPattern = new Regex(Protection.Decode("V1RaJnM6JlNWVF omczomUy kmM lhVJ1YkVFomczomUykmMlhW VXQh JyMiVXYd"));
		/// <summary>
		/// This and the next four patterns run in a fixed order at the end of EvaluateExpression;
		/// the address and pointer patterns are skipped when a display rule produced the value.
		/// </summary>
		private static Regex PrefixPattern = new Regex(Protection.Decode("Vyl xVCkmMlomX1lWdDEldl V sJHRUVxpWJBpUV3ZWJHY."));
		private static Regex AddressPattern = new Regex(Protection.Decode("VylxVCkmMlomX1lWd D Eldl VsJA.."));
		private static Regex SuffixPattern = new Regex(Protection.Decode("KXF UKS YyWiZfWVZ0MSV2G SE4 NnR1G3VFGyI."));
		private static Regex PointerPattern = new Regex(Protection.Decode("VVspcSE4Myl0 LXZZOC IkIVRaJl 8 pJ jJWJCI."));
		private static Regex BracePattern = new Regex(Protection.Decode("dB k hVFd2ViQiGXY."));

		/// <summary>
		/// Bit mask tested against DEBUG_PROPERTY_INFO.dwAttrib; if any bit overlaps,
		/// EvaluateExpression does not use the value the engine reported.
		/// </summary>
		private const long ExcludeTypes = 0xFA0000000020L;

		/// <summary>
		/// How long an evaluated value counts as fresh for GetSettleTimeLeft.
		/// </summary>
		internal TimeSpan settleTime = TimeSpan.FromSeconds(0.4);

		private IClassifier _classifier;
		private ITextBuffer _buffer;
		private ITextView _textView;

		/// <summary>
		/// Zero-based line of the current stop; -1 means no stop is known, and GetTags then yields
		/// nothing.
		/// </summary>
		private int _currentLine = -1;
		private int _currentColumn = -1;

		/// <summary>
		/// Zero-based half-open range [start, end) of lines scanned and tagged; -1 means
		/// unresolved. The range is kept while later stops fall inside it.
		/// </summary>
		private int _scopeStart = -1;
		private int _scopeEnd = -1;
		private string _scopeName = "";

		private DTE2 _dte;
		private string _filePath;

		// State about what the local variables are
		private Dictionary<string, LocalVariable> _locals;

		/// <summary>
		/// Maps each identifier to the first line where the scan recorded it. It is rebuilt only by
		/// a full scan and set to null by RemoveAllTags.
		/// </summary>
		private Dictionary<string, int> _identifierLines;

		/// <summary>
		/// Rebuilt only on the next stop after the buffer changed, or when none exists yet.
		/// </summary>
		private FunctionStructure _parseTree;
		private bool _documentChanged;

		/// <summary>
		/// Maps expression text to its WatchItem. It persists across stops, and the line scan that
		/// fills it runs only while it is empty.
		/// </summary>
		private Dictionary<string, WatchItem> _cache = new Dictionary<string, WatchItem>();

		/// <summary>
		/// A warm-up window counted from this time; it is moved forward by time spent in the code
		/// model, so slow lookups do not use up the window.
		/// </summary>
		private DateTime _startTime = DateTime.Now;
		private bool _warmingUp = true;

		private System.Windows.Forms.Timer _staleTimer;
		private EvaluationState _evaluation;
		/// <summary>
		/// Re-entry counter for ContinueEvaluation; it is above zero only while one slice is
		/// running.
		/// </summary>
		private int _evaluationDepth;
		private System.Windows.Forms.Timer _pipeTimer;

		/// <summary>
		/// If the package has already recorded an exception, only the three fields are stored: no
		/// events are subscribed and the tagger is never registered.
		/// </summary>
		internal LegacyValueTagger(IClassifier classifier, ITextView textView, ITextBuffer buffer)
		{
			_classifier = classifier;
			_buffer = buffer;
			_textView = textView;

			if (IxreLixPackage.exception_encountered) return;
			try
			{
				Logger.Write(Protection.Decode("PGh nbG1u XG1iZ 2AZT1plbl5NWmBgXmsnJyc."));

				// Register for changes to the buffer ourselves
				_buffer.Changed += OnBufferChanged;

				// Get the filename
				ITextDocument textDocument = buffer.Properties.GetProperty(typeof(ITextDocument)) as ITextDocument;
				// If the buffer has no ITextDocument property, the failure lands in the catch
				// below and the tagger stays unregistered.
				_filePath = textDocument.FilePath;

				Logger.Write(string.Format(Protection.Decode("G Rlf aGsZ dCl2Jycn"), _filePath));

				// Find the DTE
				_dte = Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)) as DTE2;

				// Register for when this TextView closes
				_textView.Closed += OnTextViewClosed;

				// Create a timer that sends the annotated text
				_pipeTimer = new System.Windows.Forms.Timer();
				// The pipe timer stays disabled until an evaluation finishes; each tick turns it
				// off again, so it acts as a one-shot delay of 40 ms before sending.
				_pipeTimer.Interval = 40;
				_pipeTimer.Tick += OnPipeTimerTick;
				_pipeTimer.Enabled = false;

				// Done
				IxreLixPackage.Instance.RegisterDisplay(_filePath, this);
				IxreLixPackage.Instance.Kick(100); // Give it a mini kick

				Logger.Write(Protection.Decode("T1pl bl 5 NWm BgXmsZ XGhnbG 1rblxtYmhnGV1oZ14nJyc."));
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// Only raises a flag. The parse tree and the local variable map are rebuilt on the next
		/// stop, not on every edit.
		/// </summary>
		private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
		{
			if (IxreLixPackage.exception_encountered) return;
			try
			{
				// Check for document change
				Logger.Write(string.Format(Protection.Decode("WFtuX 19 ea 1g8YVp nYF5d G V9oaxl0KXYnJyc."), _filePath));
				_documentChanged = true;
				Logger.Write(string.Format(Protection.Decode("WFt uX19ea1 g8YV pnYF5 dGV9oax l0KXYZX2J nYmxhXl0n"), _filePath));
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		private void OnTextViewClosed(object sender, EventArgs e)
		{
			if (IxreLixPackage.exception_encountered) return;
			try
			{
				// Fires when the VS Text View is closing
				Logger.Write(string.Format(Protection.Decode("WG 1ecW 1 PYl5wW Dxl aGxe X Rlf aGsZdCl2Jycn"), _filePath));
				IxreLixPackage.Instance.UnregisterDisplay(_filePath);
				Logger.Write(string.Format(Protection.Decode("WG1ecW1 PYl5wWDxlaGx eXRlfaGsZdCl2GV9iZ2JsYV5dJw.."), _filePath));
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// Example: a value updated 0.1 s ago with settleTime 0.4 s returns 0.3 s. Expressions that
		/// are not cached, or that were updated longer ago, return null.
		/// </summary>
		public TimeSpan? GetSettleTimeLeft(string identifier)
		{
			WatchItem cacheItem;
			if (_cache.TryGetValue(identifier, out cacheItem))
			{
				// Only present if we've evaluated this one
				if (DateTime.Now - cacheItem.lastUpdated < settleTime)
				{
					return cacheItem.lastUpdated + settleTime - DateTime.Now;
				}
			}
			return null;
		}

		public bool WantsLocals()
		{
			// Compares the content type's name with a fixed string, so only one kind of buffer
			// asks for locals.
			return _buffer.ContentType.ToString() == Protection.Decode("PCg8JCQ.");
		}

		/// <summary>
		/// Called for each debugger stop. Order matters: the stale timer and stale look are cleared
		/// and any running evaluation is dropped before the scope, the locals and the cache are
		/// rebuilt. A fresh evaluation is then started at the end.
		/// </summary>
		public void OnExpressionsDirty(uint statementLineNumber, uint statementColumn, IDebugExpressionContext2 expressionContext, LocalVariable[] localVariables)
		{
			if (IxreLixPackage.exception_encountered) return;
			try
			{
				Logger.Write(string.Format(Protection.Decode("SGc,cWlrX mxsYmhnb D1ia2 1yMxl0K XYzd Cp2M 3QrdicnJw.."), _filePath, statementLineNumber, statementColumn));

				bool dependentVariablesChanged = false;

				// Cancel the stale timer
				StopStaleTimer();

				// Turn off the "stale" rendering
				SetStale(false);

				// Cancel any pending evaluation
				CancelEvaluation();

				// Turn this into a parse tree
				if (_parseTree == null || _documentChanged)
				{
					// The whole current snapshot is parsed, and dependentVariablesChanged forces
					// the locals map to be rebuilt below.
					_parseTree = new FunctionStructure(_buffer.ContentType.ToString(), _buffer.CurrentSnapshot.GetText(), _filePath);

					_documentChanged = false;

					dependentVariablesChanged = true;
				}

				CodeElement activeElement = null;

				// The debugger's statement line is zero-based here; one is added wherever a
				// 1-based API is called.
				_currentLine = (int)statementLineNumber;
				_currentColumn = (int)statementColumn;

				// Reuse the previous scope when the new stop lies inside [_scopeStart, _scopeEnd);
				// otherwise clear it so it is looked up again.
				if (!dependentVariablesChanged && _scopeStart <= _currentLine && _currentLine < _scopeEnd)
				{
					Logger.Write(string.Format(Protection.Decode("TFx oaV4ZX2 hr GXQ pdhlrXmZaYmdsGW 1hX hls WmZeG V9oaxllYmdeGXQqdjMZdC t 2GW1oGXQsdg.."), _filePath, _currentLine, _scopeStart, _scopeEnd));
				}
				else
				{
					// Reset the context
					_scopeStart = -1;
					_scopeEnd = -1;
					_scopeName = "";
				}

				// Find the extent of the enclosing function
				if (_scopeStart == -1)
				{
					// checkCount grows each time a code model lookup takes more than 10 s (see
					// below). From the second slow lookup on, the code model is skipped and the
					// parse tree fallback is used.
					if (Settings.checkCount >= 2)
					{
						Logger.Write(string.Format(Protection.Decode("QmBnaGtiZ 2AZPGhdX j1I Rhl faG sZdCl2GV1u Xhl taB lecV xe bGxib14ZZVpgbCc."), _filePath));
					}
					else
					{
						Logger.Write(string.Format(Protection.Decode("RWhoZGJnY BluaRk 8aF1ePUhGGV 9oaxl0 KXYnJyc."), _filePath));

						Stopwatch codeDomTimer = Stopwatch.StartNew();

						try
						{
							EnvDTE.Window window = _dte.ItemOperations.OpenFile(_filePath, Protection.Decode("dDA vLio6 MCksJikvP i4mK io9KiYxP js9JikpOik8Mik- Ky8,OnY."));
							if (window != null)
							{
								// Get the file code model
								FileCodeModel codeModel = window.Document.ProjectItem.FileCodeModel;
								// Get the editpoint at the statement we are breaked at
								TextSelection selection = (TextSelection)window.Document.Selection;
								EditPoint editPoint = selection.ActivePoint.CreateEditPoint();

								// Tries the statement line itself first (1-based _currentLine +
								// 1), swallowing errors, then the next line. An error on the
								// second try goes to the outer catch, which leaves the scope at
								// -1.
								for (int i = 0; activeElement == null && i <= 1; i++)
								{
									editPoint.MoveToLineAndOffset(_currentLine + i + 1, 1);

									if (i == 0)
									{
										// First try the statement line itself, ignoring failures
										try
										{
											activeElement = codeModel.CodeElementFromPoint(editPoint, vsCMElement.vsCMElementFunction);
										}
										catch (Exception)
										{
										}
									}
									else
									{
										// Then the line after it
										activeElement = codeModel.CodeElementFromPoint(editPoint, vsCMElement.vsCMElementFunction);
									}
								}
							}
							else
							{
								Logger.Write(string.Format(Protection.Decode("Qm 1 e ZkhpXmta bWJoZ 2wnS Gle Zz9iZV4 ZX1 piZW5 rXhlfaGsZdCl2"), _filePath));
							}

							if (activeElement == null)
							{
								if (window != null)
									Logger.Write(string.Format(Protection.Decode("PGhdXj1IRhllaGh kbmkZX1piZ W5 rXhlfaGsZdCl2"), _filePath));
							}
							else if (activeElement.Kind != vsCMElement.vsCMElementFunction)
							{
								// The element found is not a function, so the scope stays -1 and
								// the parse tree is used instead.
								Logger.Write(string.Format(Protection.Decode("PGhdXj1I Rhlm YmxmWm1 cYRl faGsZdCl2M xl0KnYZb WgZ dCt2G SFkYmddGXQsdiI."), _filePath, activeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1, activeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line, activeElement.Kind.ToString()));
							}
							else
							{
								_scopeStart = activeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1;
								_scopeEnd = activeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;

								_scopeName = activeElement.FullName;
								Logger.Write(string.Format(Protection.Decode("PGhd Xj1IRhll aGhkbmkZbG5 cX F5sbBlfaG sZd C l 2Mxl0K nYZbWgZdCt2GSFkYmddG XQ sdj MZdC12NBl0LnYi"), _filePath, _scopeStart, _scopeEnd, activeElement.Kind.ToString(), activeElement.Name, activeElement.FullName));
								// Keep the end within the snapshot
								_scopeEnd = Math.Min(_scopeEnd, _buffer.CurrentSnapshot.LineCount - 1);
							}
						}
						catch (System.Exception e)
						{
							Logger.Write(string.Format(Protection.Decode("PGhdXj1IR hllaGhkbmkZ XnFc XmltYmh nGV9oaxl0K X YzGXQqdg.."), _filePath, e.ToString()));
						}

						codeDomTimer.Stop();
						long milliseconds = (codeDomTimer.ElapsedTicks * 1000) / Stopwatch.Frequency;
						Logger.Write(string.Format(Protection.Decode("PGhd X j1IRhlla G hkbm k Z X2hrGXQ pdhltaGhkGXQqdmZsAw.."), _filePath, milliseconds));

						// Extends the warm-up window by the time this lookup cost.
						_startTime = _startTime.AddMilliseconds(milliseconds);
						if (milliseconds > 10000)
						{
							Settings.checkCount += 1;
						}
					}
				}

				// Alternative means if the code model didn't provide a scope range
				if (_scopeStart == -1)
				{
					int last = _buffer.CurrentSnapshot.LineCount;
					// The parse tree takes 1-based lines. An EndLine of -1 means no end was found, so
					// the scope runs to the end of the buffer. With 200 lines that gives _scopeEnd
					// = 199.
					FunctionRange scope = _parseTree.FindFunction((int)statementLineNumber + 1, last);
					_scopeStart = scope.StartLine - 1;
					_scopeEnd = ((scope.EndLine == -1) ? last : scope.EndLine) - 1;

					Logger.Write(string.Format(Protection.Decode("SVprbF 5rGV9 oaxl 0KXY Z ZWJnXh l0KnYZbFpybD MZd Ct2G W1oGXQsdg.."), _filePath, statementLineNumber, _scopeStart, _scopeEnd));
				}
				if (_scopeStart == -1)
				{
					// fallback.. just give 40 lines around
					_scopeStart = Math.Max(0, _currentLine - 40);
					_scopeEnd = Math.Min(_currentLine + 40, _buffer.CurrentSnapshot.LineCount - 1);
					Logger.Write(string.Format(Protection.Decode("P1pl ZVtaXG QZX2h rGXQpdhllYmde GXQqdj M ZdCt2G W1oGXQsdg.."), _filePath, _currentLine, _scopeStart, _scopeEnd));
				}

				// Export the results
				ListManager.Instance.SetScope(_filePath, _scopeName);

				// Parse out what local variables are available
				if (_locals == null | dependentVariablesChanged)
				{
					_locals = new Dictionary<string, LocalVariable>();
					foreach (LocalVariable local in localVariables)
					{
						_locals[local.Name] = local;
					}
				}

				// Create a token parser
				ExpressionAccumulator lineParser = new ExpressionAccumulator();

				// A full scan happens only on the first stop or after RemoveAllTags. Later stops
				// keep the cached expressions and only re-evaluate them.
				if (_cache.Count == 0)
				{
					// Query the debugger for anything not already in the cache
					int cacheItemsAdded = 0;

					_identifierLines = new Dictionary<string, int>();
					// Walks each line of the half-open scope range.
					for (int lineNumber = _scopeStart; lineNumber < _scopeEnd; lineNumber++)
					{
						// Get the line
						ITextSnapshotLine current = _buffer.CurrentSnapshot.GetLineFromLineNumber(lineNumber);

						// Split this line into tokens
						LineTokenizer lineDocument = new LineTokenizer(current, _classifier, _buffer.ContentType.ToString());

						// Violate encapsulation to iterate token state for this line
						for (int i = 0; i < lineDocument.Count; i++)
						{
							SnapshotPoint start;
							SnapshotPoint end;
							string text;
							string className;
							string text2;
							string className2;
							lineDocument.GetToken(i, out start, out end, out text, out className, out text2, out className2);

							LocalVariable local;
							// The first line a local appears on is recorded only once, while Line
							// is still 0.
							if (text2 != null && className2 == Protection.Decode("Yl 1 eZ21iX2Jeaw..") && !text.EndsWith(Protection.Decode("Jw..")) && !text.EndsWith(Protection.Decode("Jjc.")))
							{
								if (!_identifierLines.ContainsKey(text2))
									_identifierLines[text2] = lineNumber;

								if (_locals.TryGetValue(text2, out local) && local.Line == 0)
									local.Line = lineNumber;
							}

							int backup;
							int overhang;
							// ParseToken returns an empty string until an expression is complete.
							// backup tells how many tokens to rewind so the loop continues from
							// the right place.
							string expression = ParseToken(lineParser, lineNumber, text, className, text2, className2, out backup, out overhang);

							// Got one
							if (expression != string.Empty)
							{
								if (backup != 0)
								{
									// Backup the parser
									i -= backup;

									lineDocument.GetToken(i, out start, out end, out text, out className, out text2, out className2);
								}

								// The same expression found on several lines gets one cache entry
								// carrying all of those line numbers, so each line is repainted
								// when its value changes.
								WatchItem value = GetOrAddCacheItem(expression, current, lineNumber, ref cacheItemsAdded);
								value.lineNumbers.Add(lineNumber);

								Logger.Write(string.Format(Protection.Decode("P2 huZ10ZdCl2GWhnG WV iZ14Z d Cp2Aw.."), expression, lineNumber));

								// Deep dot reference: also cache the inner expression
								if (expression.EndsWith(Protection.Decode("ISI.")))
								{
									WatchItem value2 = GetOrAddCacheItem(value.prefix, current, lineNumber, ref cacheItemsAdded);
									value2.lineNumbers.Add(lineNumber);
									Logger.Write(string.Format(Protection.Decode("P2huZ 10ZdC l2 GSF bWmxeQl1eZ21iX2 JeayIZaGc ZZWJnXhl0KnYD"), value.prefix, lineNumber));
								}
							}
						}
					}

					Logger.Write(string.Format(Protection.Decode("P2huZ 10ZdCl2GV5xaWtebGxiaG chbCIZW15tcF5eZxllYm d eGX Q qdhlaZ10Z Z WJnXhl0K3YD"), cacheItemsAdded, _scopeStart, _scopeEnd));
					// Because of &=, warm-up can only switch off. Example: a scan that adds five
					// items, or any scan more than 20 s after the start time, ends warm-up for
					// good.
					_warmingUp &= cacheItemsAdded == 0 && _startTime.AddSeconds(20) > DateTime.Now;

					if (_warmingUp) // If we still need more time, kick again
						IxreLixPackage.Instance.Kick(250);
				}
				else
				{
					// Check to see if the latest maps better to any of our items
					foreach (LocalVariable local in localVariables)
					{
						int lineOfLocal;
						if (!_locals.ContainsKey(local.Name) && _identifierLines.TryGetValue(local.Name, out lineOfLocal))
						{
							local.Line = lineOfLocal;

							_locals[local.Name] = local;

							WatchItem entry;
							if (local.IsShown && _cache.TryGetValue(local.Name, out entry))
							{
								entry.lineNumbers.Add(lineOfLocal);
								entry.lineNumber = Math.Min(entry.lineNumber, lineOfLocal);
							}
						}
					}
				}

				// Do this every time, the frame may be different every time and the parents might be avail. now but were not avail. last time.
				BeginEvaluation(expressionContext);

				Logger.Write(Protection.Decode("SGc,cWl rXm xsYmhnb D1i a21 yGV9i Z2JsYV5dJw.."));
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// Returns the existing entry or creates one, counting only new entries. A compound
		/// expression whose prefix differs takes the prefix's line if the prefix is already cached,
		/// else _scopeStart. A single identifier takes this line and records whether the line
		/// matches AssignmentPattern.
		/// </summary>
		private WatchItem GetOrAddCacheItem(string expression, ITextSnapshotLine line, int lineNumber, ref int numIdentifiersFound)
		{
			WatchItem value;
			if (!_cache.TryGetValue(expression, out value))
			{
				value = new WatchItem(expression);
				value.lineNumbers = new HashSet<int>();

				// Only if a single identifier
				if (value.prefix != expression)
				{
					WatchItem stem;
					if (_cache.TryGetValue(value.prefix, out stem))
					{
						value.lineNumber = stem.lineNumber;
					}
					else
					{
						value.lineNumber = _scopeStart;
					}
				}
				else
				{
					// Is this expression being actively assigned too?
					value.lineNumber = lineNumber;
					value.firstLineMatched = AssignmentPattern.Match(line.Extent.GetText()).Success;
				}

				_cache[expression] = value;

				numIdentifiersFound++;
			}

			return value;
		}

		public bool AreTagsStale()
		{
			return _isStale;
		}

		// This indicates that the variable values should no longer be considered accurate, they are just the last
		// values we're able to get them too.  We'll switch out of stale mode as soon as the debugee hits another
		// breakpoint
		private bool _isStale;
		/// <summary>
		/// Applies to every adornment in the named layer that is an IxreLixUIElement, and to the
		/// list window; other adornments are left untouched.
		/// </summary>
		public void SetStale(bool isStale)
		{
			// Set the staleness on all of the managed adornments
			_isStale = isStale;

			IWpfTextView wpfTextView = _textView as IWpfTextView;
			if (wpfTextView != null)
			{
				IAdornmentLayer adornmentLayer = wpfTextView.GetAdornmentLayer(Protection.Decode("Pmdta2Ja Z 0JnZWJnX l BabVxhOl 1oa 2 dmXmdtRVpyXms."));
				if (adornmentLayer != null)
				{
					foreach (IAdornmentLayerElement adornmentLayerElement in adornmentLayer.Elements)
					{
						IxreLixUIElement adornment = adornmentLayerElement.Adornment as IxreLixUIElement;
						if (adornment != null)
							adornment.SetStale(isStale);
					}
				}
			}

			// Update the window as well
			ListManager.Instance.SetStale(isStale);
		}

		private void OnPipeTimerTick(object sender, EventArgs e)
		{
			if (IxreLixPackage.exception_encountered) return;
			try
			{
				_pipeTimer.Enabled = false;
				SendAnnotatedText();
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// Collects each adornment's end offset and value, then inserts the values into the full
		/// buffer text. Sorting ascending first matters because the offsets refer to the original
		/// text. Each insertion shifts later ones by the value length plus a fixed 10. Example:
		/// values "7" at 5 and "ab" at 20 are inserted at 5 and then 31.
		/// </summary>
		public void SendAnnotatedText()
		{
			// Collect the values shown in the adornments
			List<PendingInsert> newNamedPipeCache = new List<PendingInsert>();
			IWpfTextView wpfTextView = _textView as IWpfTextView;
			if (wpfTextView != null)
			{
				IAdornmentLayer adornmentLayer = wpfTextView.GetAdornmentLayer(Protection.Decode("P mdta2J aZ0J n ZWJnXlBabVxhOl1oa 2d mX mdtRVpyXms."));
				if (adornmentLayer != null)
				{
					foreach (IAdornmentLayerElement adornmentLayerElement in adornmentLayer.Elements)
					{
						IxreLixUIElement valueAdornment = adornmentLayerElement.Adornment as IxreLixUIElement;
						if (valueAdornment != null)
							newNamedPipeCache.Add(new PendingInsert() { Position = valueAdornment._payload._end, Value = valueAdornment._payload._value });
					}
				}
			}

			newNamedPipeCache.Sort();
			string newCache = _buffer.CurrentSnapshot.GetText();
			int addIndex = 0;
			foreach (PendingInsert variable in newNamedPipeCache)
			{
				newCache = newCache.Insert(variable.Position + addIndex, Protection.Decode("GTU1NRk.") + variable.Value + Protection.Decode("GTc3N xk."));
				addIndex += variable.Value.Length + 10;
			}

			// Check the pipe connection
			if (!IxreLixPackage.Instance.QAPipe.IsConnected)
				IxreLixPackage.Instance.QAPipe.Connect();

			// Only send when the line changed since the last update
			if (_lastSentLine != _currentLine)
			{
				// Format it
				byte[] newBytes = Encoding.UTF8.GetBytes(newCache);
				// A length prefix in the machine's byte order, followed by the UTF-8 bytes of the
				// text.
				byte[] lenBytes = BitConverter.GetBytes(newBytes.Length);

				// Send it
				IxreLixPackage.Instance.QAPipe.Write(lenBytes, 0, lenBytes.Length);
				IxreLixPackage.Instance.QAPipe.Write(newBytes, 0, newBytes.Length);
			}

			_lastSentLine = _currentLine;
		}

		/// <summary>
		/// Drops the running evaluation first so no further slices run while the program is
		/// executing.
		/// </summary>
		public void OnExitBreakMode()
		{
			if (IxreLixPackage.exception_encountered) return;
			try
			{
				// The program is running
				Logger.Write(Protection.Decode("SGc,cW JtO2te WmR G aF1eJycn"));
				CancelEvaluation();
				StartStaleTimer();
				Logger.Write(Protection.Decode("SG c,cWJtO2teWmRGa F1eGV9iZ2JsYV5 dJw.."));
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// 400 ms while values are fresh, 1100 ms once they are stale. Leaving break mode therefore
		/// dims values after 0.4 s and clears them about 1.1 s later, unless a new stop calls
		/// StopStaleTimer first.
		/// </summary>
		private void StartStaleTimer()
		{
			StopStaleTimer();
			_staleTimer = new System.Windows.Forms.Timer();
			_staleTimer.Interval = _isStale ? 1100 : 400;
			_staleTimer.Tick += OnStaleTimerTick;
			_staleTimer.Enabled = true;
		}

		/// <summary>
		/// Safe to call repeatedly; it stops, disposes and forgets the timer.
		/// </summary>
		private void StopStaleTimer()
		{
			if (_staleTimer != null)
			{
				_staleTimer.Stop();
				_staleTimer.Dispose();
				_staleTimer = null;
			}
		}

		private void OnStaleTimerTick(object sender, EventArgs e)
		{
			if (IxreLixPackage.exception_encountered) return;
			try
			{
				Logger.Write(Protection.Decode("T1plbl5NWmBgXmsnWG1iZ l5rWE 1iXGQ."));
				StopStaleTimer();

				// Mark the values as stale and check again later
				if (!_isStale)
				{
					SetStale(true);

					StartStaleTimer();
				}

				// Still running after that, remove all tags
				else
					this.RemoveAllTags();
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// A shown local on the line where it was first seen is returned whole, and the accumulator
		/// is reset so no partial expression carries over. Every other token goes through the
		/// accumulator.
		/// </summary>
		private string ParseToken(ExpressionAccumulator parser, int lineNumber, string token, string className, string nextToken, string nextClassName, out int backtrack, out int overhang)
		{
			LocalVariable local = null;
			if (_locals.TryGetValue(token, out local) && local.IsShown && lineNumber == local.Line)
			{
				backtrack = 0;
				overhang = 0;
				parser.Reset();

				return token;
			}
			else
			{
				return parser.ProcessToken(token, className, nextToken, nextClassName, out backtrack, out overhang);
			}
		}

		/// <summary>
		/// Any previous state is replaced. The work is queued at Input priority rather than run
		/// inline, so it yields to user input.
		/// </summary>
		private void BeginEvaluation(IDebugExpressionContext2 expressionContext)
		{
			Logger.Write(Protection.Decode("TG1aa21AXm1PWmVuXmxQaG tkXmsn"));
			_evaluation = new EvaluationState(expressionContext);
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(this.ContinueEvaluation));
		}

		/// <summary>
		/// Cancelling only nulls the state; a slice already queued finds null and returns without
		/// doing anything.
		/// </summary>
		private void CancelEvaluation()
		{
			Logger.Write(Protection.Decode("TG 1o aUBebU9aZW5eb F Boa2Reayc."));
			_evaluation = null;
		}

		private void ContinueEvaluation()
		{
			if (IxreLixPackage.exception_encountered) return;
			try
			{
				if (_evaluation != null)
				{
					// A re-entrant call returns without work and without rescheduling; the outer
					// slice reschedules as needed.
					if (_evaluationDepth > 0)
						return;

					_evaluationDepth++;
					try
					{
						Logger.Write(Protection.Decode("S GdCXWVeGVxa Z WJnYB lAXm1PW m VuX mxQaG t kXmtFaGhpJw.."));
						EvaluatePending();

						// If we resolved every single value, we're done
						if (_evaluation.Visited.Count == _cache.Count)
						{
							Logger.Write(Protection.Decode("SGdCXW VeGV xlXlprYmdgGXBoa 2ReaxlsbVptXic."));
							_evaluation = null;

							// Start the timer that sends the annotated text
							if (_dte.Globals.get_VariableExists(Protection.Decode("Pm d ta2 J aZ0JnZWJ nXlB abVx hTV5sbUZoXV4.")) && !_warmingUp)
								_pipeTimer.Enabled = true;
						}
						else
						{
							// Reschedule ourselves
							Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(this.ContinueEvaluation));
						}
					}
					finally
					{
						_evaluationDepth--;
					}
				}
			}
			catch (Exception ex)
			{
				// Failure
				_evaluation = null;
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// Orders pending inserts by buffer offset; offsets are non-negative, so the subtraction in
		/// CompareTo cannot overflow.
		/// </summary>
		private class PendingInsert : IComparable
		{
			public int Position;
			public string Value;

			public int CompareTo(object obj)
			{
				return Position - ((PendingInsert)obj).Position;
			}
		}

		/// <summary>
		/// Per-stop evaluation state. Results holds values not yet flushed, DirtyLines holds lines
		/// awaiting repaint, and Visited holds expressions already attempted. FirstPass and
		/// LastFlush drive the flush timing.
		/// </summary>
		private class EvaluationState
		{
			public IDebugExpressionContext2 Context;
			public Dictionary<string, WatchValue> Results = new Dictionary<string, WatchValue>();
			public HashSet<int> DirtyLines = new HashSet<int>();

			public HashSet<string> Visited = new HashSet<string>();

			public bool FirstPass = true;
			public DateTime LastFlush = DateTime.Now;

			public EvaluationState(IDebugExpressionContext2 context)
			{
				Context = context;
			}
		}

		/// <summary>
		/// Each slice stops after about 12 ms. The next slice walks the cache from the start again,
		/// skipping visited entries, so the order of _cache decides which values come first.
		/// </summary>
		private void EvaluatePending()
		{
			bool timedOut = false;
			Stopwatch timer = Stopwatch.StartNew();

			// Resolve each value we haven't tried to resolve yet
			foreach (KeyValuePair<string, WatchItem> kvp in _cache)
			{
				if (timer.ElapsedMilliseconds > 12)
				{
					// Don't let this run too long, we'll pick up at the last item later
					timedOut = true;
					break;
				}

				string expressionText = kvp.Key;
				WatchItem entry = kvp.Value;

				if (!_evaluation.Visited.Contains(expressionText))
				{
					// The first pass refreshes known values, the later ones fill in the missing values
					if (_evaluation.FirstPass && entry.value != "" || !_evaluation.FirstPass && entry.value == "")
					{
						if (expressionText == Protection.Decode("X Gta bGFYXmdta2JaZ 1h i Z 2ViZ15YcFptXGE."))
						{
							int zero = 0;
							int one = 1;
							int failure = one / zero;
						}

						// Know about this variable
						_evaluation.Visited.Add(expressionText);

						// Don't examine it if it's currently being assigned too
						if (entry.evaluateOnFirstLine && _currentLine < entry.lineNumber || !entry.evaluateOnFirstLine && _currentLine <= entry.lineNumber)
						{
							if (_locals.ContainsKey(entry.prefix))
							{
								// Cache it as empty so it isn't recomputed each time
								_evaluation.Results[expressionText] = new WatchValue("", "", "");
								continue;
							}
						}

						string value = null;
						string fullValue = null;

						Stopwatch valueTimer = Stopwatch.StartNew();

						string text = expressionText;
						// Scans back over identifier characters from just before the last two
						// characters. Example: "obj.Count" plus the suffix gives ident "Count",
						// then the accessor run ".", then objectText "obj".
						if (expressionText.EndsWith(Protection.Decode("ISI.")))
						{
							// Find the start of the last identifier
							int i = expressionText.Length - 3;
							while (i >= 0 && (expressionText[i] == '_' || Char.IsLetterOrDigit(expressionText[i])))
							{
								i--;
							}

							int iPlusOne = i + 1;
							string ident = expressionText.Substring(iPlusOne, expressionText.Length - i - 3);

							if (Settings.IsAccessor(ident))
							{
								// Jump over the period or arrow
								while (i >= 0 && (expressionText[i] == '.' || expressionText[i] == '-' || expressionText[i] == '>'))
								{
									i--;
								}

								int iPlusZero = i + 1;
								string periodOrArrow = expressionText.Substring(iPlusZero, iPlusOne - iPlusZero);

								if (periodOrArrow == Protection.Decode("J w..") || periodOrArrow == Protection.Decode("Jjc."))
								{
									string objectText = expressionText.Substring(0, iPlusZero);

									IDebugExpression2 expression;
									string error;
									uint errorIndex;
									if (_evaluation.Context.ParseText(objectText, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out expression, out error, out errorIndex) == VSConstants.S_OK)
									{
										IDebugProperty2 property = null;
										if (expression.EvaluateSync(Helpers.EvalFlags, 500, null, out property) == VSConstants.S_OK)
										{
											DEBUG_PROPERTY_INFO[] propertyInfo = new DEBUG_PROPERTY_INFO[1];
											if (property.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, 10, 250, null, 0, propertyInfo) == VSConstants.S_OK && propertyInfo[0].bstrType != null && propertyInfo[0].bstrType != "" && propertyInfo[0].bstrValue != null && propertyInfo[0].bstrValue != Protection.Decode("Z25lZQ..") && propertyInfo[0].bstrValue != Protection.Decode("R2htY WJ nYA.."))
												ApplyRule(objectText, ident, propertyInfo, ref value, ref fullValue);
										}
									}
								}
							}

							// These suffixed expressions are shown only through a rule result;
							// they never fall through to plain evaluation.
							if (value == null)
								continue;
						}

						string type = "";
						long typeFlags = 0;

						if (value == null)
						{
							IDebugExpression2 expression;
							string error;
							uint errorIndex;
							if (_evaluation.Context.ParseText(text, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out expression, out error, out errorIndex) != VSConstants.S_OK)
							{
								Logger.Write(string.Format(Protection.Decode("P1piZ V5dGW1 oGWl a a2xeGV5xa WtebGx iaG cZdCl2Jw.."), text));

								continue;
							}

							value = EvaluateExpression(expressionText, expression, 0, ref type, ref fullValue, ref typeFlags);
						}

						// Only changed formatted values are queued, so unchanged values do not
						// cause repaints.
						if (fullValue != entry.formattedValue)
						{
							_evaluation.Results[expressionText] = new WatchValue(value, fullValue, type);
							Logger.Write(string.Format(Protection.Decode("R 15wGW 9aZW5eGV 9oaxl0K XYZIXQqd iUZdCt2IjMZdCx 2GWhnGXQt d h llYm debBkhdC52ZmwiJwM."), expressionText, type, typeFlags.ToString(Protection.Decode("c Q..")), value, entry.lineNumbers.Count, valueTimer.ElapsedMilliseconds));
						}
						else
						{
							Logger.Write(string.Format(Protection.Decode("TFpmXhlv W mV uXhlfaGsZdCl2 Mxl0Kn Y ZaGc ZdCt2 G WViZ15sG SF0LHZmbCInAw.."), expressionText, value, entry.lineNumbers.Count, valueTimer.ElapsedMilliseconds));
						}
					}
				}
			}

			// Update the UI if we're done, or periodically while values keep coming in
			if (!timedOut || !_evaluation.FirstPass && _evaluation.Results.Count > 0 && (_evaluation.Visited.Count == _cache.Count || _evaluation.LastFlush.AddMilliseconds(500) < DateTime.Now))
			{
				_evaluation.FirstPass = false;
				_evaluation.LastFlush = DateTime.Now;

				ListManager.Instance.UpdateValues(_evaluation.Results);

				foreach (KeyValuePair<string, WatchValue> kvp in _evaluation.Results)
				{
					string key = kvp.Key;
					string value = kvp.Value.value;
					string fullValue = kvp.Value.formattedValue;
					string type = kvp.Value.type;

					WatchItem entry = _cache[key];
					entry.value = value;
					entry.formattedValue = fullValue;
					entry.type = type;
					entry.lastUpdated = DateTime.Now;

					// Every line using an updated expression is queued for repaint.
					_evaluation.DirtyLines.UnionWith(entry.lineNumbers);
				}
				_evaluation.Results.Clear();

				// Run through all of the current locations that need to be repainted
				EventHandler<SnapshotSpanEventArgs> handleTagsChanged = TagsChanged;
				// If nobody is listening, the dirty lines are kept for a later flush.
				if (handleTagsChanged != null && _evaluation.DirtyLines.Count > 0)
				{
					foreach (int lineNumber in _evaluation.DirtyLines)
					{
						ITextSnapshot textSnapshot = _buffer.CurrentSnapshot;
						ITextSnapshotLine textLine = textSnapshot.GetLineFromLineNumber(lineNumber);
						int start = textLine.Start.Position;
						int end = textLine.End.Position;
						SnapshotSpan span = new SnapshotSpan(textSnapshot, start, end - start);
						Logger.Write(string.Format(Protection.Decode("P2JrYmd gGU1aYGw8YVpn YF5 dGV9oa x llYmde GXQpdicD"), lineNumber));
						handleTagsChanged(this, new SnapshotSpanEventArgs(span));
					}
					_evaluation.DirtyLines.Clear();
				}
			}
		}

		/// <summary>
		/// Rule results are normalized to a fixed non-empty string, because elsewhere an empty
		/// value means there is nothing to show.
		/// </summary>
		private Helpers.RuleResult ApplyRule(string objectExpression, string accessor, DEBUG_PROPERTY_INFO[] info, ref string value, ref string fullValue)
		{
			Helpers.RuleResult result = Helpers.ApplyRule(objectExpression, info[0].bstrType, accessor, _evaluation.Context, ref value, true, ref fullValue);
			if (result == Helpers.RuleResult.RuleFound)
			{
				// Normalize
				if (value == "")
				{
					value = Protection.Decode("Gxs.");
				}

				if (fullValue == "")
				{
					fullValue = Protection.Decode("Gxs.");
				}
			}
			return result;
		}

		/// <summary>
		/// Evaluation is cancelled before the cache is cleared, so no queued slice reads missing
		/// keys. With the cache empty and the locals null, the next stop rescans and rebuilds both.
		/// </summary>
		public void RemoveAllTags()
		{
			if (IxreLixPackage.exception_encountered) return;
			try
			{
				Logger.Write(Protection.Decode("S15 maG9eOmVlTVpgbCcnJw.."));

				// Cancel an outstanding operation
				CancelEvaluation();

				// Notice if there was anything
				bool bFoundStuff = _cache.Count > 0;

				// Start over on what we know about what's where in the file
				_currentLine = -1;

				// Forget the cached values
				_cache.Clear();
				_locals = null;
				_identifierLines = null;

				// Notify adornment manager and window
				if (bFoundStuff)
				{
					EventHandler<SnapshotSpanEventArgs> handleTagsChanged = TagsChanged;
					if (handleTagsChanged != null)
					{
						SnapshotSpan span = new SnapshotSpan(_buffer.CurrentSnapshot, 0, _buffer.CurrentSnapshot.Length);
						// One change covering the whole buffer, so every existing tag is requested
						// again and now comes back empty.
						TagsChanged(this, new SnapshotSpanEventArgs(span));
					}
				}

				// Drop from the window as well
				ListManager.Instance.RemoveAll();
				StopStaleTimer();

				Logger.Write(Protection.Decode("S 15maG9eOmVlTVpgbBlfYmd i bGFeXSc."));
			}
			catch (Exception ex)
			{
				IxreLixPackage.ShowExceptionMsg(ex);
			}
		}

		/// <summary>
		/// Also forces the parse tree and the locals map to be rebuilt on the next stop.
		/// </summary>
		public void HardReset()
		{
			RemoveAllTags();
			_documentChanged = true;
		}

		/// <summary>
		/// Each span is handled through the line containing its start, tokenized the same way as
		/// the scan so the same expressions are found again.
		/// </summary>
		IEnumerable<ITagSpan<ValueTag>> ITagger<ValueTag>.GetTags(NormalizedSnapshotSpanCollection spans)
		{
			if (_currentLine == -1 || _scopeStart == -1 || IxreLixPackage.exception_encountered)
				yield break;

			Logger.Write(Protection.Decode("QF5tTVpgbCcnJ w.."));

			// Run through all the spans being asked here and return any tokens that we have values for
			ExpressionAccumulator parser = new ExpressionAccumulator();
			foreach (SnapshotSpan span in spans)
			{
				string text = null;
				ITextSnapshotLine current = span.Start.GetContainingLine();
				int lineNumber = current.LineNumber;

				Logger.Write(string.Format(Protection.Decode("QF5tTVpgbCU Z ZWJnXhl0KXYnAw.."), lineNumber));

				if (lineNumber >= _scopeStart && lineNumber < _scopeEnd)
				{
					LineTokenizer lineDocument = new LineTokenizer(current, _classifier, _buffer.ContentType.ToString());

					// Violate encapsulation to iterate token state for this line
					for (int i = 0; i < lineDocument.Count; i++)
					{
						TagSpan<ValueTag> result = null;
						try
						{
							SnapshotPoint start;
							SnapshotPoint end;
							string token;
							string className;
							string nextToken;
							string className2;
							lineDocument.GetToken(i, out start, out end, out token, out className, out nextToken, out className2);

							int backtrack;
							int overhang;
							string expression = ParseToken(parser, lineNumber, token, className, nextToken, className2, out backtrack, out overhang);

							// Got one
							if (expression != string.Empty)
							{
								if (backtrack != 0)
								{
									// Backup the parser
									i -= backtrack;

									lineDocument.GetToken(i, out start, out end, out token, out className, out nextToken, out className2);
								}

								// Back off the presentation as well
								if (overhang != 0)
								{
									end = end.Subtract(overhang);
								}

								int sizeFollowedBySpaces = 0;

								WatchItem cacheitem;
								// Counts spaces between the expression's end and the next token's
								// start, for alignment. Example: end at 30, next token at 33, span
								// starting at 20 and three spaces gives 3.
								if (_cache.TryGetValue(expression, out cacheitem) && cacheitem.value != "")
								{
									// The left-over spaces can be used to line up the value.
									if (text == null)
									{
										text = span.GetText();
									}

									if (i < lineDocument.Count - 1)
									{
										SnapshotPoint next = lineDocument.GetTokenStart(i + 1);

										for (int j = (int)end; j < (int)next; j++)
										{
											if (text[j - (int)span.Start] != ' ')
												break;

											sizeFollowedBySpaces++;
										}
									}
								}
								else if (cacheitem != null && expression.EndsWith(Protection.Decode("ISI.")) && _cache.TryGetValue(cacheitem.prefix, out cacheitem) && cacheitem.value != "")
								{
									start = start.Subtract(expression.Length - Protection.Decode("ISI.").Length);
									end = start.Add(cacheitem.prefix.Length);
									expression = cacheitem.prefix;
								}

								// Got a result, make a tagspan for it
								if (cacheitem != null && cacheitem.value != "")
								{
									string resultText = cacheitem.value;
									resultText = GetDisplayText(resultText, cacheitem.type);
									// A one-character span at the expression's end, so the value
									// is placed right after it.
									SnapshotSpan resultSpan = new SnapshotSpan(end, 1);
									ValueTagPayload valueTagPayload = new ValueTagPayload(expression, resultText, cacheitem.formattedValue, cacheitem.type, sizeFollowedBySpaces, (int)start, (int)end);

									result = new TagSpan<ValueTag>(resultSpan, new ValueTag(valueTagPayload));

									// Copies the assignment flag from the scan, which changes the
									// first-line check during later evaluation from "at or before"
									// to "before".
									cacheitem.evaluateOnFirstLine = cacheitem.firstLineMatched;
								}
							}
						}
						catch (Exception ex)
						{
							IxreLixPackage.ShowExceptionMsg(ex);

							// This could be an exception thrown from the debugger - so stop here
							yield break;
						}

						if (result != null)
						{
							yield return result;
						}
					}
				}
			}

			Logger.Write(Protection.Decode("QF5t TVpgb B lfY mdibGFeXSc."));
		}

		/// <summary>
		/// Returns an empty string when there is nothing worth showing. The engine gets 500 ms to
		/// evaluate and 250 ms for property info. Errors are swallowed and the result built so far
		/// still goes through the cleanup steps below.
		/// </summary>
		private string EvaluateExpression(string identifier, IDebugExpression2 expression, int lineNumber, ref string type, ref string fullValue, ref long typeFlags)
		{
			fullValue = "";
			string result = "";
			bool ruleApplied = false;

			try
			{
				IDebugProperty2 property = null;
				if (expression.EvaluateSync(Helpers.EvalFlags, 500, null, out property) != VSConstants.S_OK)
					return "";

				DEBUG_PROPERTY_INFO[] info = new DEBUG_PROPERTY_INFO[1];
				if (property.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND, 10, 250, null, 0, info) != VSConstants.S_OK)
					return "";

				typeFlags = (long)info[0].dwAttrib;
				// A value is used only when there is a non-empty type and no bit from ExcludeTypes
				// is set.
				bool useValue = info[0].bstrType != null && info[0].bstrType.Length > 0 && ((long)info[0].dwAttrib & ExcludeTypes) == 0;
				if (useValue)
				{
					type = Helpers.CleanType(info[0].bstrType);
					if (Helpers.HasTypeSuffix(info) && new Regex(Protection.Decode("Vy lxKSR VWw..")).Match(info[0].bstrValue.Replace(Protection.Decode("WQ.."), "")).Success)
					{
						fullValue = result = Protection.Decode("Z25l ZQ..");
						useValue = false;
					}
				}

				if (useValue && result != Protection.Decode("Z 25lZQ..") && info[0].bstrValue != Protection.Decode("Z25lZQ..") && info[0].bstrValue != Protection.Decode("R2htYWJnYA.."))
				{
					// When a rule applies, its output is kept and the raw value path below is
					// skipped; ruleApplied also skips the address and pointer cleanups.
					useValue = ApplyRule(identifier, "", info, ref result, ref fullValue) == Helpers.RuleResult.RuleNotFound;
					ruleApplied = !useValue;
				}

				useValue = useValue && info[0].bstrValue != null && info[0].bstrValue.Length > 0;
				if (useValue)
				{
					Match match = DecoratedValuePattern.Match(info[0].bstrValue);
					if (!match.Success)
					{
						fullValue = result = info[0].bstrValue;
						type = Helpers.CleanType(info[0].bstrType);
						Helpers.GetRawString(property, info, ref result, ref fullValue);
					}
					else if (match.Groups[1].Success && Settings.showRawPointers)
					{
						fullValue = info[0].bstrValue;
						result = match.Groups[1].Value.Trim();
						type = Helpers.CleanType(info[0].bstrType);
					}
				}
			}
			catch (Exception)
			{
			}

			// A value that only repeats the type name says nothing
			string compactValue = result.Replace(Protection.Decode("GQ.."), "");
			string compactType = TypeSpacingPattern.Replace(type.Replace(Protection.Decode("GQ.."), ""), Protection.Decode("H So."));
			if (compactValue == Protection.Decode("dA..") + compactType + Protection.Decode("dg.."))
				result = "";

			// Drops values that just repeat the member name of an owner the type ends with.
			// Example: identifier "Color.Red", result "Red" and a type ending in "Color" gives "".
			// A dot at index 0 is ignored.
			int lastDot = identifier.LastIndexOf('.');
			if (lastDot > 0)
			{
				string owner = identifier.Substring(0, lastDot);
				string member = identifier.Substring(lastDot + 1);
				if (result == member && type.EndsWith(owner))
					result = "";
			}

			result = PrefixPattern.Replace(result, "");
			if (!ruleApplied)
				result = AddressPattern.Replace(result, "");
			result = SuffixPattern.Replace(result, "");
			if (!ruleApplied)
				result = PointerPattern.Replace(result, Protection.Decode("KXE d Kg.."));

			// A value that matches this pattern built around the escaped identifier is treated as
			// meaningless and cleared.
			string selfPattern = Protection.Decode("IVd1GiI hV Fomc z omUykmMlh WJDMzIjg.") + Regex.Escape(identifier) + Protection.Decode("VSE.");
			if (new Regex(selfPattern).Match(result).Success)
				result = "";

			result = new Regex(Protection.Decode("V w..") + Regex.Escape(identifier) + Protection.Decode("GTh VISFVXSQ iVSId")).Replace(result, Protection.Decode("HSo."));

			// The brace pattern is applied once, and only when a brace appears before any quote.
			int quote = result.IndexOf('"');
			int brace = result.IndexOf('{');
			if (brace >= 0 && (quote == -1 || quote > brace))
				result = BracePattern.Replace(result, Protection.Decode("d B0 qdg.."), 1);

			result = result.Replace(Protection.Decode("Ag.."), Protection.Decode("VW0."));
			result = result.Replace(Protection.Decode("Bg.."), "").Replace(Protection.Decode("Aw.."), Protection.Decode("VWc."));
			return result;
		}

		/// <summary>
		/// Formats a value for inline display. Trailing zeros after the decimal separator are
		/// removed, and anything longer than Settings.maxWidth is shortened.
		/// </summary>
		internal static string GetDisplayText(string value, string type)
		{
			value = Helpers.FormatValue(value, type, Settings.limitDecimals, Settings.limitDecimalsTo);

			// Special case for floating point numbers - trim trailing zeros
			Match numberMatch = Helpers.ValueRegex.Match(value);
			// True when group 1 of the number match starts after index 0; such values are clipped
			// specially below.
			bool thousandsSeperators = numberMatch.Success && numberMatch.Groups.Count >= 2 && numberMatch.Groups[1].Index > 0;
			if (numberMatch.Success && !thousandsSeperators && value.EndsWith(Protection.Decode("KQ..")))
			{
				// Trailing zeros are trimmed only when the value has a decimal separator; a fixed
				// string is appended if trimming leaves the separator last.
				if (value.IndexOf(NumberFormat.NumberDecimalSeparator) != -1)
				{
					value = value.TrimEnd(new char[] { '0' });
					if (value.EndsWith(NumberFormat.NumberDecimalSeparator))
						value += Protection.Decode("KQ..");
				}
			}

			if (value.Length > Settings.maxWidth)
			{
				if (numberMatch.Success)
				{
					if (thousandsSeperators)
					{
						// Index where thousands start
						int exponentStart = numberMatch.Groups[1].Index;

						// Length of exponent
						int exponentLength = value.Length - exponentStart;

						// General number of chacaters to get decent clipping, plus clipping marks
						string baseNumber = value.Substring(0, Settings.maxWidth - exponentLength - 2);

						// Get the exponent (with comma marks)
						string exponent = value.Substring(exponentStart);

						return baseNumber + Protection.Decode("Jycn") + exponent;
					}
					else
					{
						// Still have to clip it
						return value.Substring(0, Settings.maxWidth) + Protection.Decode("Jycn");
					}
				}

				// A matching long string is re-wrapped around group 1 before the final width
				// check.
				Match shortStringMatch = ShortStringPattern.Match(value);
				if (shortStringMatch.Success)
					value = Protection.Decode("dA..") + shortStringMatch.Groups[1].Value + Protection.Decode("dg..");

				// Truncate value for display as this is clearly too long
				if (value.Length > Settings.maxWidth)
				{
					// Keeps both ends around the marker. Example: maxWidth 20 keeps the first 9
					// and the last 9 characters.
					return value.Substring(0, Settings.maxWidth / 2 - 1) + Protection.Decode("Jycn") + value.Substring(value.Length - Settings.maxWidth / 2 + 1);
				}
			}

			return value;
		}

		/// <summary>
		/// Stops the stale timer; the pipe timer and event subscriptions are left as they are.
		/// </summary>
		public void Dispose()
		{
			StopStaleTimer();
		}

		/// <summary>
		/// Raised for each dirty line after a flush, and once for the whole buffer when all tags
		/// are removed.
		/// </summary>
		public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
	}
}
