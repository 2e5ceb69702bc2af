using System;
using System.Collections.Generic;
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
	/// Tags values of expressions in the enclosing function while the debugger is paused. The scan
	/// is rebuilt only when the cache is empty. Evaluation runs in short dispatcher slices, and the
	/// values turn stale once execution resumes.
	/// </summary>
	internal class LegacyValueTagger : ITagger<ValueTag>, zzfdz, IDisposable
	{
		private static Regex AssignmentPattern = new Regex(zzcez.zz1af4zz("V1VsJF9oa1VsI1Uh"));
		public static zz1d9z zz1a8z = new zz1d9z();

		/// <summary>
		/// The last line this tagger sent over the pipe.
		/// </summary>
		private int _lastSentLine = -1;
		private static Regex DecoratedValuePattern = new Regex(zzcez.zz1af4zz("ISlxVCk mMlomX1l WJFVsIy I4VXQhODMnIzYnIzZ1VSdVJ1UnVXYi"));
		private static NumberFormatInfo NumberFormat = new CultureInfo(zzcez.zz1af4zz("X mcmTkw."), false).NumberFormat;
		private static Regex ShortStringPattern = new Regex(zzcez.zz1af4zz("V1V0 VWwjVFom c1hW VFomc ykmMlhWI1 VsI zZVbCM hV Fc2V iR1G1RXG1YjG yJVbCNVdlVsIx0."), RegexOptions.IgnoreCase);
		private static Regex TypeSpacingPattern = new Regex(zzcez.zz1af4zz("V1RaJnM6JlNWVF omczomUy kmM lhVJ1YkVFomczomUykmMlhW VXQh JyMiVXYd"));
		private static Regex PrefixPattern = new Regex(zzcez.zz1af4zz("Vyl xVCkmMlomX1lWdDEldl V sJHRUVxpWJBpUV3ZWJHY."));
		private static Regex AddressPattern = new Regex(zzcez.zz1af4zz("VylxVCkmMlomX1lWd D Eldl VsJA.."));
		private static Regex SuffixPattern = new Regex(zzcez.zz1af4zz("KXF UKS YyWiZfWVZ0MSV2G SE4 NnR1G3VFGyI."));
		private static Regex PointerPattern = new Regex(zzcez.zz1af4zz("VVspcSE4Myl0 LXZZOC IkIVRaJl 8 pJ jJWJCI."));
		private static Regex BracePattern = new Regex(zzcez.zz1af4zz("dB k hVFd2ViQiGXY."));

		/// <summary>
		/// Any of these bits in a property's attributes makes the raw debugger value unusable for
		/// display.
		/// </summary>
		private const long ExcludeTypes = 0xFA0000000020L;

		/// <summary>
		/// How long an evaluated value counts as fresh for zz1caz.
		/// </summary>
		internal TimeSpan zz1a9z = TimeSpan.FromSeconds(0.4);

		private IClassifier _classifier;
		private ITextBuffer _buffer;
		private ITextView _textView;

		/// <summary>
		/// A value of -1 means nothing is shown; GetTags returns no tags until a break sets it.
		/// </summary>
		private int _currentLine = -1;
		private int _currentColumn = -1;

		/// <summary>
		/// Zero-based line range of the current function. Scans and GetTags treat _scopeEnd as
		/// exclusive.
		/// </summary>
		private int _scopeStart = -1;
		private int _scopeEnd = -1;
		private string _scopeName = "";

		private DTE2 _dte;
		private string _filePath;

		// State about what the local variables are
		private Dictionary<string, zzdbz> _locals;

		private Dictionary<string, int> _identifierLines;

		private zze1z _parseTree;
		private bool _documentChanged;

		/// <summary>
		/// Keyed by expression text and shared by the scan, the evaluation and GetTags. Emptying it
		/// forces a full rescan on the next break.
		/// </summary>
		private Dictionary<string, zz195z> _cache = new Dictionary<string, zz195z>();

		private DateTime _startTime = DateTime.Now;
		/// <summary>
		/// Becomes false once a scan adds entries or 20 seconds pass. The &amp;= means it never
		/// becomes true again.
		/// </summary>
		private bool _warmingUp = true;

		private System.Windows.Forms.Timer _staleTimer;
		private EvaluationState _evaluation;
		private int _evaluationDepth;
		private System.Windows.Forms.Timer _pipeTimer;

		internal LegacyValueTagger(IClassifier classifier, ITextView textView, ITextBuffer buffer)
		{
			_classifier = classifier;
			_buffer = buffer;
			_textView = textView;

			if (zz51z.zz54z) return;
			try
			{
				zze4z.zze8z(zzcez.zz1af4zz("PGh nbG1u XG1iZ 2AZT1plbl5NWmBgXmsnJyc."));

				// Register for changes to the buffer ourselves
				_buffer.Changed += OnBufferChanged;

				// Get the filename
				ITextDocument textDocument = buffer.Properties.GetProperty(typeof(ITextDocument)) as ITextDocument;
				_filePath = textDocument.FilePath;

				zze4z.zze8z(string.Format(zzcez.zz1af4zz("G Rlf aGsZ dCl2Jycn"), _filePath));

				// Find the DTE
				_dte = IxreLixPackage.zz7ez.zz82z(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE)) as DTE2;

				// Register for when this TextView closes
				_textView.Closed += OnTextViewClosed;

				// Create a timer that sends the annotated text
				_pipeTimer = new System.Windows.Forms.Timer();
				// Runs once per start, because the tick handler disables it. It stays off until an
				// evaluation completes.
				_pipeTimer.Interval = 40;
				_pipeTimer.Tick += OnPipeTimerTick;
				_pipeTimer.Enabled = false;

				// Done
				IxreLixPackage.zz7ez.zz84z(_filePath, this);
				IxreLixPackage.zz7ez.zz88z(100); // Give it a mini kick

				zze4z.zze8z(zzcez.zz1af4zz("T1pl bl 5 NWm BgXmsZ XGhnbG 1rblxtYmhnGV1oZ14nJyc."));
			}
			catch (Exception ex)
			{
				zz51z.zz67z(ex);
			}
		}

		private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
		{
			if (zz51z.zz54z) return;
			try
			{
				// Check for document change
				zze4z.zze8z(string.Format(zzcez.zz1af4zz("WFtuX 19 ea 1g8YVp nYF5d G V9oaxl0KXYnJyc."), _filePath));
				_documentChanged = true;
				zze4z.zze8z(string.Format(zzcez.zz1af4zz("WFt uX19ea1 g8YV pnYF5 dGV9oax l0KXYZX2J nYmxhXl0n"), _filePath));
			}
			catch (Exception ex)
			{
				zz51z.zz67z(ex);
			}
		}

		private void OnTextViewClosed(object sender, EventArgs e)
		{
			if (zz51z.zz54z) return;
			try
			{
				// Fires when the VS Text View is closing
				zze4z.zze8z(string.Format(zzcez.zz1af4zz("WG 1ecW 1 PYl5wW Dxl aGxe X Rlf aGsZdCl2Jycn"), _filePath));
				IxreLixPackage.zz7ez.zz85z(_filePath);
				zze4z.zze8z(string.Format(zzcez.zz1af4zz("WG1ecW1 PYl5wWDxlaGx eXRlfaGsZdCl2GV9iZ2JsYV5dJw.."), _filePath));
			}
			catch (Exception ex)
			{
				zz51z.zz67z(ex);
			}
		}

		/// <summary>
		/// Returns how much freshness is left, or null if the value is unknown or expired. For
		/// example, with the 0.4 s window, a value evaluated 0.1 s ago returns 0.3 s.
		/// </summary>
		public TimeSpan? zz1caz(string identifier)
		{
			zz195z cacheItem;
			if (_cache.TryGetValue(identifier, out cacheItem))
			{
				// Only present if we've evaluated this one
				if (DateTime.Now - cacheItem.zz197z < zz1a9z)
				{
					return cacheItem.zz197z + zz1a9z - DateTime.Now;
				}
			}
			return null;
		}

		/// <summary>
		/// Locals are requested only for this one content type.
		/// </summary>
		public bool WantsLocals()
		{
			return _buffer.ContentType.ToString() == zzcez.zz1af4zz("PCg8JCQ.");
		}

		/// <summary>
		/// Runs on each break. It refreshes the parse tree and the scope, rescans or remaps
		/// identifiers, and then starts a new evaluation pass.
		/// </summary>
		public void OnExpressionsDirty(uint statementLineNumber, uint statementColumn, IDebugExpressionContext2 expressionContext, zzdbz[] localVariables)
		{
			if (zz51z.zz54z) return;
			try
			{
				zze4z.zze8z(string.Format(zzcez.zz1af4zz("SGc,cWlrX mxsYmhnb D1ia2 1yMxl0K XYzd Cp2M 3QrdicnJw.."), _filePath, statementLineNumber, statementColumn));

				bool dependentVariablesChanged = false;

				// Cancel the stale timer
				StopStaleTimer();

				// Turn off the "stale" rendering
				zz99z(false);

				// Cancel any pending evaluation
				CancelEvaluation();

				// Turn this into a parse tree
				if (_parseTree == null || _documentChanged)
				{
					_parseTree = new zze1z(_buffer.ContentType.ToString(), _buffer.CurrentSnapshot.GetText(), _filePath);

					_documentChanged = false;

					dependentVariablesChanged = true;
				}

				CodeElement activeElement = null;

				_currentLine = (int)statementLineNumber;
				_currentColumn = (int)statementColumn;

				// The previous scope is reused only when the text has not changed and the new line
				// still falls inside it.
				if (!dependentVariablesChanged && _scopeStart <= _currentLine && _currentLine < _scopeEnd)
				{
					zze4z.zze8z(string.Format(zzcez.zz1af4zz("TFx oaV4ZX2 hr GXQ pdhlrXmZaYmdsGW 1hX hls WmZeG V9oaxllYmdeGXQqdjMZdC t 2GW1oGXQsdg.."), _filePath, _currentLine, _scopeStart, _scopeEnd));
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
					// After two code model lookups over 10 s, the code model is no longer used and
					// the parse-tree fallback below takes over.
					if (zz148z.zz178z >= 2)
					{
						zze4z.zze8z(string.Format(zzcez.zz1af4zz("QmBnaGtiZ 2AZPGhdX j1I Rhl faG sZdCl2GV1u Xhl taB lecV xe bGxib14ZZVpgbCc."), _filePath));
					}
					else
					{
						zze4z.zze8z(string.Format(zzcez.zz1af4zz("RWhoZGJnY BluaRk 8aF1ePUhGGV 9oaxl0 KXYnJyc."), _filePath));

						Stopwatch codeDomTimer = Stopwatch.StartNew();

						try
						{
							EnvDTE.Window window = _dte.ItemOperations.OpenFile(_filePath, zzcez.zz1af4zz("dDA vLio6 MCksJikvP i4mK io9KiYxP js9JikpOik8Mik- Ky8,OnY."));
							if (window != null)
							{
								// Get the file code model
								FileCodeModel dte = window.Document.ProjectItem.FileCodeModel;
								// Get the editpoint at the statement we are breaked at
								TextSelection selection = (TextSelection)window.Document.Selection;
								EditPoint editPoint = selection.ActivePoint.CreateEditPoint();

								// The statement line is 0-based and DTE lines are 1-based, hence
								// the +1. A failure on the statement line is ignored so that the
								// next line can still be tried. A failure on the next line goes to
								// the outer catch.
								for (int i = 0; activeElement == null && i <= 1; i++)
								{
									editPoint.MoveToLineAndOffset(_currentLine + i + 1, 1);

									if (i == 0)
									{
										// First try the statement line itself, ignoring failures
										try
										{
											activeElement = dte.CodeElementFromPoint(editPoint, vsCMElement.vsCMElementFunction);
										}
										catch (Exception)
										{
										}
									}
									else
									{
										// Then the line after it
										activeElement = dte.CodeElementFromPoint(editPoint, vsCMElement.vsCMElementFunction);
									}
								}
							}
							else
							{
								zze4z.zze8z(string.Format(zzcez.zz1af4zz("Qm 1 e ZkhpXmta bWJoZ 2wnS Gle Zz9iZV4 ZX1 piZW5 rXhlfaGsZdCl2"), _filePath));
							}

							if (activeElement == null)
							{
								if (window != null)
									zze4z.zze8z(string.Format(zzcez.zz1af4zz("PGhdXj1IRhllaGh kbmkZX1piZ W5 rXhlfaGsZdCl2"), _filePath));
							}
							else if (activeElement.Kind != vsCMElement.vsCMElementFunction)
							{
								zze4z.zze8z(string.Format(zzcez.zz1af4zz("PGhdXj1I Rhlm YmxmWm1 cYRl faGsZdCl2M xl0KnYZb WgZ dCt2G SFkYmddGXQsdiI."), _filePath, activeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1, activeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line, activeElement.Kind.ToString()));
							}
							else
							{
								// Converts the 1-based DTE start line to 0-based. The end line is
								// kept 1-based, so as an exclusive bound it still covers the last
								// line of the function.
								_scopeStart = activeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1;
								_scopeEnd = activeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;

								_scopeName = activeElement.FullName;
								zze4z.zze8z(string.Format(zzcez.zz1af4zz("PGhd Xj1IRhll aGhkbmkZbG5 cX F5sbBlfaG sZd C l 2Mxl0K nYZbWgZdCt2GSFkYmddG XQ sdj MZdC12NBl0LnYi"), _filePath, _scopeStart, _scopeEnd, activeElement.Kind.ToString(), activeElement.Name, activeElement.FullName));
								// Keep the end within the snapshot
								_scopeEnd = Math.Min(_scopeEnd, _buffer.CurrentSnapshot.LineCount - 1);
							}
						}
						catch (System.Exception e)
						{
							zze4z.zze8z(string.Format(zzcez.zz1af4zz("PGhdXj1IR hllaGhkbmkZ XnFc XmltYmh nGV9oaxl0K X YzGXQqdg.."), _filePath, e.ToString()));
						}

						codeDomTimer.Stop();
						// For example, 25,000,000 ticks at a frequency of 10,000,000 gives 2,500
						// ms.
						long milliseconds = (codeDomTimer.ElapsedTicks * 1000) / Stopwatch.Frequency;
						zze4z.zze8z(string.Format(zzcez.zz1af4zz("PGhd X j1IRhlla G hkbm k Z X2hrGXQ pdhltaGhkGXQqdmZsAw.."), _filePath, milliseconds));

						// Moves the warm-up start forward by the time spent here, so slow code
						// model calls do not use up the 20-second window.
						_startTime = _startTime.AddMilliseconds(milliseconds);
						if (milliseconds > 10000)
						{
							zz148z.zz178z += 1;
						}
					}
				}

				// Alternative means if the code model didn't provide a scope range
				if (_scopeStart == -1)
				{
					int last = _buffer.CurrentSnapshot.LineCount;
					// The parse tree takes 1-based lines. A zzd4z of -1 means no end was found, so
					// the scope runs to the end of the buffer. With 200 lines that gives _scopeEnd
					// = 199.
					zzdfz scope = _parseTree.zze3z((int)statementLineNumber + 1, last);
					_scopeStart = scope.zzd3z - 1;
					_scopeEnd = ((scope.zzd4z == -1) ? last : scope.zzd4z) - 1;

					zze4z.zze8z(string.Format(zzcez.zz1af4zz("SVprbF 5rGV9 oaxl 0KXY Z ZWJnXh l0KnYZbFpybD MZd Ct2G W1oGXQsdg.."), _filePath, statementLineNumber, _scopeStart, _scopeEnd));
				}
				if (_scopeStart == -1)
				{
					// fallback.. just give 40 lines around
					_scopeStart = Math.Max(0, _currentLine - 40);
					_scopeEnd = Math.Min(_currentLine + 40, _buffer.CurrentSnapshot.LineCount - 1);
					zze4z.zze8z(string.Format(zzcez.zz1af4zz("P1pl ZVtaXG QZX2h rGXQpdhllYmde GXQqdj M ZdCt2G W1oGXQsdg.."), _filePath, _currentLine, _scopeStart, _scopeEnd));
				}

				// Export the results
				zz11cz.Instance.zz13az(_filePath, _scopeName);

				// Parse out what local variables are available
				if (_locals == null | dependentVariablesChanged)
				{
					_locals = new Dictionary<string, zzdbz>();
					foreach (zzdbz varType in localVariables)
					{
						_locals[varType.zzdcz] = varType;
					}
				}

				// Create a token parser
				zzb5z lineParser = new zzb5z();

				if (_cache.Count == 0)
				{
					// Query the debugger for anything not already in the cache
					int cacheItemsAdded = 0;

					_identifierLines = new Dictionary<string, int>();
					// Builds the cache from every identifier in scope. It also records the first
					// line each identifier appears on, which later decides when the identifier may
					// be evaluated.
					for (int lineNumber = _scopeStart; lineNumber < _scopeEnd; lineNumber++)
					{
						// Get the line
						ITextSnapshotLine current = _buffer.CurrentSnapshot.GetLineFromLineNumber(lineNumber);

						// Split this line into tokens
						zzd5z lineDocument = new zzd5z(current, _classifier, _buffer.ContentType.ToString());

						// Violate encapsulation to iterate token state for this line
						for (int i = 0; i < lineDocument.zzd6z; i++)
						{
							SnapshotPoint start;
							SnapshotPoint end;
							string text;
							string className;
							string text2;
							string className2;
							lineDocument.zzd8z(i, out start, out end, out text, out className, out text2, out className2);

							zzdbz zea;
							// The first line a local appears on is recorded only once, while zzdez
							// is still 0.
							if (text2 != null && className2 == zzcez.zz1af4zz("Yl 1 eZ21iX2Jeaw..") && !text.EndsWith(zzcez.zz1af4zz("Jw..")) && !text.EndsWith(zzcez.zz1af4zz("Jjc.")))
							{
								if (!_identifierLines.ContainsKey(text2))
									_identifierLines[text2] = lineNumber;

								if (_locals.TryGetValue(text2, out zea) && zea.zzdez == 0)
									zea.zzdez = lineNumber;
							}

							int backup;
							int overhang;
							string s2 = ParseToken(lineParser, lineNumber, text, className, text2, className2, out backup, out overhang);

							// Got one
							if (s2 != string.Empty)
							{
								if (backup != 0)
								{
									// Backup the parser
									i -= backup;

									lineDocument.zzd8z(i, out start, out end, out text, out className, out text2, out className2);
								}

								zz195z value = GetOrAddCacheItem(s2, current, lineNumber, ref cacheItemsAdded);
								value.zz198z.Add(lineNumber);

								zze4z.zze8z(string.Format(zzcez.zz1af4zz("P2 huZ10ZdCl2GWhnG WV iZ14Z d Cp2Aw.."), s2, lineNumber));

								// Deep dot reference: also cache the inner expression
								if (s2.EndsWith(zzcez.zz1af4zz("ISI.")))
								{
									zz195z value2 = GetOrAddCacheItem(value.zz196z, current, lineNumber, ref cacheItemsAdded);
									value2.zz198z.Add(lineNumber);
									zze4z.zze8z(string.Format(zzcez.zz1af4zz("P2huZ 10ZdC l2 GSF bWmxeQl1eZ21iX2 JeayIZaGc ZZWJnXhl0KnYD"), value.zz196z, lineNumber));
								}
							}
						}
					}

					zze4z.zze8z(string.Format(zzcez.zz1af4zz("P2huZ 10ZdCl2GV5xaWtebGxiaG chbCIZW15tcF5eZxllYm d eGX Q qdhlaZ10Z Z WJnXhl0K3YD"), cacheItemsAdded, _scopeStart, _scopeEnd));
					_warmingUp &= cacheItemsAdded == 0 && _startTime.AddSeconds(20) > DateTime.Now;

					if (_warmingUp) // If we still need more time, kick again
						IxreLixPackage.zz7ez.zz88z(250);
				}
				else
				{
					// Check to see if the latest maps better to any of our items
					foreach (zzdbz var in localVariables)
					{
						int seqId;
						if (!_locals.ContainsKey(var.zzdcz) && _identifierLines.TryGetValue(var.zzdcz, out seqId))
						{
							var.zzdez = seqId;

							_locals[var.zzdcz] = var;

							zz195z zea;
							if (var.zzddz && _cache.TryGetValue(var.zzdcz, out zea))
							{
								zea.zz198z.Add(seqId);
								zea.zz199z = Math.Min(zea.zz199z, seqId);
							}
						}
					}
				}

				// Do this every time, the frame may be different every time and the parents might be avail. now but were not avail. last time.
				BeginEvaluation(expressionContext);

				zze4z.zze8z(zzcez.zz1af4zz("SGc,cWl rXm xsYmhnb D1i a21 yGV9i Z2JsYV5dJw.."));
			}
			catch (Exception ex)
			{
				zz51z.zz67z(ex);
			}
		}

		/// <summary>
		/// Returns the existing entry for the expression or creates one. numIdentifiersFound counts
		/// only entries created here.
		/// </summary>
		private zz195z GetOrAddCacheItem(string expression, ITextSnapshotLine line, int lineNumber, ref int numIdentifiersFound)
		{
			zz195z value;
			if (!_cache.TryGetValue(expression, out value))
			{
				value = new zz195z(expression);
				value.zz198z = new HashSet<int>();

				// Only if a single identifier
				if (value.zz196z != expression)
				{
					zz195z zea;
					if (_cache.TryGetValue(value.zz196z, out zea))
					{
						value.zz199z = zea.zz199z;
					}
					else
					{
						value.zz199z = _scopeStart;
					}
				}
				else
				{
					// Is this expression being actively assigned too?
					value.zz199z = lineNumber;
					value.zz19az = AssignmentPattern.Match(line.Extent.GetText()).Success;
				}

				_cache[expression] = value;

				numIdentifiersFound++;
			}

			return value;
		}

		public bool zz1ccz()
		{
			return _isStale;
		}

		// This indicates that the variable values should no longer be considered accurate, they are just the last
		// values we're able to get them too.  We'll switch out of stale mode as soon as the debugee hits another
		// breakpoint
		private bool _isStale;
		/// <summary>
		/// Sets the flag and pushes it to every value adornment in the layer and to the window, so
		/// all of them stay in step.
		/// </summary>
		public void zz99z(bool isStale)
		{
			// Set the staleness on all of the managed adornments
			_isStale = isStale;

			IWpfTextView wpfTextView = _textView as IWpfTextView;
			if (wpfTextView != null)
			{
				IAdornmentLayer adornmentLayer = wpfTextView.GetAdornmentLayer(zzcez.zz1af4zz("Pmdta2Ja Z 0JnZWJnX l BabVxhOl 1oa 2 dmXmdtRVpyXms."));
				if (adornmentLayer != null)
				{
					foreach (IAdornmentLayerElement adornmentLayerElement in adornmentLayer.Elements)
					{
						zz8fz adornment = adornmentLayerElement.Adornment as zz8fz;
						if (adornment != null)
							adornment.zz99z(isStale);
					}
				}
			}

			// Update the window as well
			zz11cz.Instance.zz99z(isStale);
		}

		private void OnPipeTimerTick(object sender, EventArgs e)
		{
			if (zz51z.zz54z) return;
			try
			{
				_pipeTimer.Enabled = false;
				zz1cez();
			}
			catch (Exception ex)
			{
				zz51z.zz67z(ex);
			}
		}

		/// <summary>
		/// Inserts each shown value into a copy of the buffer text and sends the result over the
		/// pipe as a length-prefixed UTF-8 block.
		/// </summary>
		public void zz1cez()
		{
			// Collect the values shown in the adornments
			List<PendingInsert> newNamedPipeCache = new List<PendingInsert>();
			IWpfTextView wpfTextView = _textView as IWpfTextView;
			if (wpfTextView != null)
			{
				IAdornmentLayer adornmentLayer = wpfTextView.GetAdornmentLayer(zzcez.zz1af4zz("P mdta2J aZ0J n ZWJnXlBabVxhOl1oa 2d mX mdtRVpyXms."));
				if (adornmentLayer != null)
				{
					foreach (IAdornmentLayerElement adornmentLayerElement in adornmentLayer.Elements)
					{
						zz8fz valueAdornment = adornmentLayerElement.Adornment as zz8fz;
						if (valueAdornment != null)
							newNamedPipeCache.Add(new PendingInsert() { Position = valueAdornment.zz90z._end, Value = valueAdornment.zz90z._value });
					}
				}
			}

			// Sorting by ascending position lets addIndex hold the total shift caused by all
			// earlier inserts.
			newNamedPipeCache.Sort();
			string newCache = _buffer.CurrentSnapshot.GetText();
			int addIndex = 0;
			foreach (PendingInsert variable in newNamedPipeCache)
			{
				newCache = newCache.Insert(variable.Position + addIndex, zzcez.zz1af4zz("GTU1NRk.") + variable.Value + zzcez.zz1af4zz("GTc3N xk."));
				// Each insert shifts later positions by the value's length plus 10, the fixed
				// length this code counts for the two markers.
				addIndex += variable.Value.Length + 10;
			}

			// Check the pipe connection
			if (!IxreLixPackage.zz7ez.QAPipe.IsConnected)
				IxreLixPackage.zz7ez.QAPipe.Connect();

			// Only send when the line changed since the last update
			if (_lastSentLine != _currentLine)
			{
				// Format it
				byte[] newBytes = Encoding.UTF8.GetBytes(newCache);
				// The 4-byte length prefix uses the machine's byte order.
				byte[] lenBytes = BitConverter.GetBytes(newBytes.Length);

				// Send it
				IxreLixPackage.zz7ez.QAPipe.Write(lenBytes, 0, lenBytes.Length);
				IxreLixPackage.zz7ez.QAPipe.Write(newBytes, 0, newBytes.Length);
			}

			_lastSentLine = _currentLine;
		}

		public void OnExitBreakMode()
		{
			if (zz51z.zz54z) return;
			try
			{
				// The program is running
				zze4z.zze8z(zzcez.zz1af4zz("SGc,cW JtO2te WmR G aF1eJycn"));
				CancelEvaluation();
				StartStaleTimer();
				zze4z.zze8z(zzcez.zz1af4zz("SG c,cWJtO2teWmRGa F1eGV9iZ2JsYV5 dJw.."));
			}
			catch (Exception ex)
			{
				zz51z.zz67z(ex);
			}
		}

		/// <summary>
		/// The first run waits 400 ms. The restart made after the values are marked stale waits
		/// 1100 ms.
		/// </summary>
		private void StartStaleTimer()
		{
			StopStaleTimer();
			_staleTimer = new System.Windows.Forms.Timer();
			_staleTimer.Interval = _isStale ? 1100 : 400;
			_staleTimer.Tick += OnStaleTimerTick;
			_staleTimer.Enabled = true;
		}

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
			if (zz51z.zz54z) return;
			try
			{
				zze4z.zze8z(zzcez.zz1af4zz("T1plbl5NWmBgXmsnWG1iZ l5rWE 1iXGQ."));
				StopStaleTimer();

				// Mark the values as stale and check again later
				if (!_isStale)
				{
					zz99z(true);

					StartStaleTimer();
				}

				// Still running after that, remove all tags
				else
					this.RemoveAllTags();
			}
			catch (Exception ex)
			{
				zz51z.zz67z(ex);
			}
		}

		/// <summary>
		/// A local on the line where it first appears is returned as a complete token, and the
		/// parser is reset. Every other token goes through the parser, which may report backtrack
		/// and overhang.
		/// </summary>
		private string ParseToken(zzb5z parser, int lineNumber, string token, string className, string nextToken, string nextClassName, out int backtrack, out int overhang)
		{
			zzdbz zea = null;
			if (_locals.TryGetValue(token, out zea) && zea.zzddz && lineNumber == zea.zzdez)
			{
				backtrack = 0;
				overhang = 0;
				parser.zzc7z();

				return token;
			}
			else
			{
				return parser.zzcbz(token, className, nextToken, nextClassName, out backtrack, out overhang);
			}
		}

		private void BeginEvaluation(IDebugExpressionContext2 expressionContext)
		{
			zze4z.zze8z(zzcez.zz1af4zz("TG1aa21AXm1PWmVuXmxQaG tkXmsn"));
			_evaluation = new EvaluationState(expressionContext);
			// Input priority keeps each slice behind user input, so the editor stays responsive
			// while values load.
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Input, new Action(this.ContinueEvaluation));
		}

		private void CancelEvaluation()
		{
			zze4z.zze8z(zzcez.zz1af4zz("TG 1o aUBebU9aZW5eb F Boa2Reayc."));
			_evaluation = null;
		}

		private void ContinueEvaluation()
		{
			if (zz51z.zz54z) return;
			try
			{
				if (_evaluation != null)
				{
					// Stops a second pass from starting on this thread while one is already
					// running.
					if (_evaluationDepth > 0)
						return;

					_evaluationDepth++;
					try
					{
						zze4z.zze8z(zzcez.zz1af4zz("S GdCXWVeGVxa Z WJnYB lAXm1PW m VuX mxQaG t kXmtFaGhpJw.."));
						EvaluatePending();

						// If we resolved every single value, we're done
						if (_evaluation.Visited.Count == _cache.Count)
						{
							zze4z.zze8z(zzcez.zz1af4zz("SGdCXW VeGV xlXlprYmdgGXBoa 2ReaxlsbVptXic."));
							_evaluation = null;

							// Start the timer that sends the annotated text
							if (_dte.Globals.get_VariableExists(zzcez.zz1af4zz("Pm d ta2 J aZ0JnZWJ nXlB abVx hTV5sbUZoXV4.")) && !_warmingUp)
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
				zz51z.zz67z(ex);
			}
		}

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
		/// Progress of one evaluation pass. Visited holds the entries already attempted, and
		/// Results holds the values not yet written to the cache.
		/// </summary>
		private class EvaluationState
		{
			public IDebugExpressionContext2 Context;
			public Dictionary<string, zz191z> Results = new Dictionary<string, zz191z>();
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
		/// Each call stops after about 12 ms. Because visited entries are skipped, the next call
		/// resumes where this one stopped.
		/// </summary>
		private void EvaluatePending()
		{
			bool timedOut = false;
			Stopwatch timer = Stopwatch.StartNew();

			// Resolve each value we haven't tried to resolve yet
			foreach (KeyValuePair<string, zz195z> kvp in _cache)
			{
				if (timer.ElapsedMilliseconds > 12)
				{
					// Don't let this run too long, we'll pick up at the last item later
					timedOut = true;
					break;
				}

				string expressionText = kvp.Key;
				zz195z zea = kvp.Value;

				if (!_evaluation.Visited.Contains(expressionText))
				{
					// The first pass refreshes known values, the later ones fill in the missing values
					if (_evaluation.FirstPass && zea.value != "" || !_evaluation.FirstPass && zea.value == "")
					{
						if (expressionText == zzcez.zz1af4zz("X Gta bGFYXmdta2JaZ 1h i Z 2ViZ15YcFptXGE."))
						{
							int zero = 0;
							int one = 1;
							int failure = one / zero;
						}

						// Know about this variable
						_evaluation.Visited.Add(expressionText);

						// Don't examine it if it's currently being assigned too
						if (zea.zz19bz && _currentLine < zea.zz199z || !zea.zz19bz && _currentLine <= zea.zz199z)
						{
							if (_locals.ContainsKey(zea.zz196z))
							{
								// Cache it as empty so it isn't recomputed each time
								_evaluation.Results[expressionText] = new zz191z("", "", "");
								continue;
							}
						}

						string value = null;
						string fullValue = null;

						Stopwatch valueTimer = Stopwatch.StartNew();

						string text = expressionText;
						// Expressions with this suffix are read as object plus member. A rule is
						// applied only when the member name is accepted, the separator is
						// recognised and the object evaluates to a usable type and value. If no
						// rule gives a value, the entry is skipped.
						if (expressionText.EndsWith(zzcez.zz1af4zz("ISI.")))
						{
							// Find the start of the last identifier
							int i = expressionText.Length - 3;
							// Scans back from just before the suffix over letters, digits and
							// underscores to find where the member name starts.
							while (i >= 0 && (expressionText[i] == '_' || Char.IsLetterOrDigit(expressionText[i])))
							{
								i--;
							}

							int iPlusOne = i + 1;
							string ident = expressionText.Substring(iPlusOne, expressionText.Length - i - 3);

							if (zz148z.zz186z(ident))
							{
								// Jump over the period or arrow
								while (i >= 0 && (expressionText[i] == '.' || expressionText[i] == '-' || expressionText[i] == '>'))
								{
									i--;
								}

								int iPlusZero = i + 1;
								string periodOrArrow = expressionText.Substring(iPlusZero, iPlusOne - iPlusZero);

								if (periodOrArrow == zzcez.zz1af4zz("J w..") || periodOrArrow == zzcez.zz1af4zz("Jjc."))
								{
									string objectText = expressionText.Substring(0, iPlusZero);

									IDebugExpression2 expression;
									string error;
									uint errorIndex;
									if (_evaluation.Context.ParseText(objectText, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out expression, out error, out errorIndex) == 0)
									{
										IDebugProperty2 property = null;
										if (expression.EvaluateSync(zz1dcz.zz1e9z, 500, null, out property) == 0)
										{
											DEBUG_PROPERTY_INFO[] propertyInfo = new DEBUG_PROPERTY_INFO[1];
											if (property.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, 10, 250, null, 0, propertyInfo) == 0 && propertyInfo[0].bstrType != null && propertyInfo[0].bstrType != "" && propertyInfo[0].bstrValue != null && propertyInfo[0].bstrValue != zzcez.zz1af4zz("Z25lZQ..") && propertyInfo[0].bstrValue != zzcez.zz1af4zz("R2htY WJ nYA.."))
												ApplyRule(objectText, ident, propertyInfo, ref value, ref fullValue);
										}
									}
								}
							}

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
							if (_evaluation.Context.ParseText(text, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out expression, out error, out errorIndex) != 0)
							{
								zze4z.zze8z(string.Format(zzcez.zz1af4zz("P1piZ V5dGW1 oGWl a a2xeGV5xa WtebGx iaG cZdCl2Jw.."), text));

								continue;
							}

							value = EvaluateExpression(expressionText, expression, 0, ref type, ref fullValue, ref typeFlags);
						}

						// Only a changed value is queued, so an unchanged value does not cause the
						// line to be repainted.
						if (fullValue != zea.zz192z)
						{
							_evaluation.Results[expressionText] = new zz191z(value, fullValue, type);
							zze4z.zze8z(string.Format(zzcez.zz1af4zz("R 15wGW 9aZW5eGV 9oaxl0K XYZIXQqd iUZdCt2IjMZdCx 2GWhnGXQt d h llYm debBkhdC52ZmwiJwM."), expressionText, type, typeFlags.ToString(zzcez.zz1af4zz("c Q..")), value, zea.zz198z.Count, valueTimer.ElapsedMilliseconds));
						}
						else
						{
							zze4z.zze8z(string.Format(zzcez.zz1af4zz("TFpmXhlv W mV uXhlfaGsZdCl2 Mxl0Kn Y ZaGc ZdCt2 G WViZ15sG SF0LHZmbCInAw.."), expressionText, value, zea.zz198z.Count, valueTimer.ElapsedMilliseconds));
						}
					}
				}
			}

			// Update the UI if we're done, or periodically while values keep coming in
			if (!timedOut || !_evaluation.FirstPass && _evaluation.Results.Count > 0 && (_evaluation.Visited.Count == _cache.Count || _evaluation.LastFlush.AddMilliseconds(500) < DateTime.Now))
			{
				_evaluation.FirstPass = false;
				_evaluation.LastFlush = DateTime.Now;

				zz11cz.Instance.zz139z(_evaluation.Results);

				foreach (KeyValuePair<string, zz191z> kvp in _evaluation.Results)
				{
					string key = kvp.Key;
					string value = kvp.Value.value;
					string fullValue = kvp.Value.zz192z;
					string type = kvp.Value.type;

					zz195z zea = _cache[key];
					zea.value = value;
					zea.zz192z = fullValue;
					zea.type = type;
					zea.zz197z = DateTime.Now;

					// Every line where a changed expression appears gets a TagsChanged event, so
					// GetTags runs again for it.
					_evaluation.DirtyLines.UnionWith(zea.zz198z);
				}
				_evaluation.Results.Clear();

				// Run through all of the current locations that need to be repainted
				EventHandler<SnapshotSpanEventArgs> handleTagsChanged = TagsChanged;
				if (handleTagsChanged != null && _evaluation.DirtyLines.Count > 0)
				{
					foreach (int lineNumber in _evaluation.DirtyLines)
					{
						ITextSnapshot textSnapshot = _buffer.CurrentSnapshot;
						ITextSnapshotLine textLine = textSnapshot.GetLineFromLineNumber(lineNumber);
						int start = textLine.Start.Position;
						int end = textLine.End.Position;
						SnapshotSpan span = new SnapshotSpan(textSnapshot, start, end - start);
						zze4z.zze8z(string.Format(zzcez.zz1af4zz("P2JrYmd gGU1aYGw8YVpn YF5 dGV9oa x llYmde GXQpdicD"), lineNumber));
						handleTagsChanged(this, new SnapshotSpanEventArgs(span));
					}
					_evaluation.DirtyLines.Clear();
				}
			}
		}

		/// <summary>
		/// On a rule match, empty strings are replaced with a fixed placeholder, so an empty result
		/// is not taken to mean no value.
		/// </summary>
		private zz1dcz.zz1ddz ApplyRule(string objectExpression, string accessor, DEBUG_PROPERTY_INFO[] info, ref string value, ref string fullValue)
		{
			zz1dcz.zz1ddz result = zz1dcz.zz1f3z(objectExpression, info[0].bstrType, accessor, _evaluation.Context, ref value, true, ref fullValue);
			if (result == zz1dcz.zz1ddz.RuleFound)
			{
				// Normalize
				if (value == "")
				{
					value = zzcez.zz1af4zz("Gxs.");
				}

				if (fullValue == "")
				{
					fullValue = zzcez.zz1af4zz("Gxs.");
				}
			}
			return result;
		}

		public void RemoveAllTags()
		{
			if (zz51z.zz54z) return;
			try
			{
				zze4z.zze8z(zzcez.zz1af4zz("S15 maG9eOmVlTVpgbCcnJw.."));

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
						// A single event covering the whole buffer removes every tag at once.
						SnapshotSpan span = new SnapshotSpan(_buffer.CurrentSnapshot, 0, _buffer.CurrentSnapshot.Length);
						TagsChanged(this, new SnapshotSpanEventArgs(span));
					}
				}

				// Drop from the window as well
				zz11cz.Instance.zz13bz();
				StopStaleTimer();

				zze4z.zze8z(zzcez.zz1af4zz("S 15maG9eOmVlTVpgbBlfYmd i bGFeXSc."));
			}
			catch (Exception ex)
			{
				zz51z.zz67z(ex);
			}
		}

		public void HardReset()
		{
			// Also marks the text as changed, so the next break rebuilds the parse tree, the scope
			// and the locals.
			RemoveAllTags();
			_documentChanged = true;
		}

		IEnumerable<ITagSpan<ValueTag>> ITagger<ValueTag>.GetTags(NormalizedSnapshotSpanCollection spans)
		{
			if (_currentLine == -1 || _scopeStart == -1 || zz51z.zz54z)
				yield break;

			zze4z.zze8z(zzcez.zz1af4zz("QF5tTVpgbCcnJ w.."));

			// Run through all the spans being asked here and return any tokens that we have values for
			zzb5z parser = new zzb5z();
			foreach (SnapshotSpan span in spans)
			{
				string text = null;
				ITextSnapshotLine current = span.Start.GetContainingLine();
				int lineNumber = current.LineNumber;

				zze4z.zze8z(string.Format(zzcez.zz1af4zz("QF5tTVpgbCU Z ZWJnXhl0KXYnAw.."), lineNumber));

				// The end of the scope is exclusive, which matches the scan.
				if (lineNumber >= _scopeStart && lineNumber < _scopeEnd)
				{
					zzd5z lineDocument = new zzd5z(current, _classifier, _buffer.ContentType.ToString());

					// Violate encapsulation to iterate token state for this line
					for (int i = 0; i < lineDocument.zzd6z; i++)
					{
						TagSpan<ValueTag> result = null;
						try
						{
							SnapshotPoint start;
							SnapshotPoint end;
							string s3;
							string className;
							string s2;
							string className2;
							lineDocument.zzd8z(i, out start, out end, out s3, out className, out s2, out className2);

							int backtrack;
							int overhang;
							string s4 = ParseToken(parser, lineNumber, s3, className, s2, className2, out backtrack, out overhang);

							// Got one
							if (s4 != string.Empty)
							{
								if (backtrack != 0)
								{
									// Backup the parser
									i -= backtrack;

									lineDocument.zzd8z(i, out start, out end, out s3, out className, out s2, out className2);
								}

								// Back off the presentation as well
								if (overhang != 0)
								{
									end = end.Subtract(overhang);
								}

								// Counts the spaces before the next token, so the value can use
								// that room to line up.
								int sizeFollowedBySpaces = 0;

								zz195z cacheitem;
								if (_cache.TryGetValue(s4, out cacheitem) && cacheitem.value != "")
								{
									// The left-over spaces can be used to line up the value.
									if (text == null)
									{
										text = span.GetText();
									}

									if (i < lineDocument.zzd6z - 1)
									{
										SnapshotPoint next = lineDocument.zzd9z(i + 1);

										for (int j = (int)end; j < (int)next; j++)
										{
											if (text[j - (int)span.Start] != ' ')
												break;

											sizeFollowedBySpaces++;
										}
									}
								}
								else if (cacheitem != null && s4.EndsWith(zzcez.zz1af4zz("ISI.")) && _cache.TryGetValue(cacheitem.zz196z, out cacheitem) && cacheitem.value != "")
								{
									start = start.Subtract(s4.Length - zzcez.zz1af4zz("ISI.").Length);
									end = start.Add(cacheitem.zz196z.Length);
									s4 = cacheitem.zz196z;
								}

								// Got a result, make a tagspan for it
								if (cacheitem != null && cacheitem.value != "")
								{
									string resultText = cacheitem.value;
									resultText = zz1d8z(resultText, cacheitem.type);
									// The tag is one character wide, placed at the end of the
									// token. The full range goes in the payload.
									SnapshotSpan resultSpan = new SnapshotSpan(end, 1);
									ValueTagPayload valueTagPayload = new ValueTagPayload(s4, resultText, cacheitem.zz192z, cacheitem.type, sizeFollowedBySpaces, (int)start, (int)end);

									result = new TagSpan<ValueTag>(resultSpan, new ValueTag(valueTagPayload));

									// Copies the assignment flag from the scan, which changes the
									// first-line check during later evaluation from "at or before"
									// to "before".
									cacheitem.zz19bz = cacheitem.zz19az;
								}
							}
						}
						catch (Exception ex)
						{
							zz51z.zz67z(ex);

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

			zze4z.zze8z(zzcez.zz1af4zz("QF5t TVpgb B lfY mdibGFeXSc."));
		}

		/// <summary>
		/// Returns a display string, or "" when the debugger gives nothing useful. Rule output is
		/// kept clear of the address and pointer rewrites below.
		/// </summary>
		private string EvaluateExpression(string identifier, IDebugExpression2 expression, int lineNumber, ref string type, ref string fullValue, ref long typeFlags)
		{
			fullValue = "";
			string result = "";
			bool ruleApplied = false;

			try
			{
				IDebugProperty2 property = null;
				if (expression.EvaluateSync(zz1dcz.zz1e9z, 500, null, out property) != 0)
					return "";

				DEBUG_PROPERTY_INFO[] info = new DEBUG_PROPERTY_INFO[1];
				if (property.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND, 10, 250, null, 0, info) != 0)
					return "";

				typeFlags = (long)info[0].dwAttrib;
				// A value is used only when the type is known and none of the excluded attribute
				// bits is set.
				bool useValue = info[0].bstrType != null && info[0].bstrType.Length > 0 && ((long)info[0].dwAttrib & ExcludeTypes) == 0;
				if (useValue)
				{
					type = zz1dcz.zz1f1z(info[0].bstrType);
					if (zz1dcz.zz1f2z(info) && new Regex(zzcez.zz1af4zz("Vy lxKSR VWw..")).Match(info[0].bstrValue.Replace(zzcez.zz1af4zz("WQ.."), "")).Success)
					{
						fullValue = result = zzcez.zz1af4zz("Z25l ZQ..");
						useValue = false;
					}
				}

				if (useValue && result != zzcez.zz1af4zz("Z 25lZQ..") && info[0].bstrValue != zzcez.zz1af4zz("Z25lZQ..") && info[0].bstrValue != zzcez.zz1af4zz("R2htYWJnYA.."))
				{
					useValue = ApplyRule(identifier, "", info, ref result, ref fullValue) == zz1dcz.zz1ddz.RuleNotFound;
					ruleApplied = !useValue;
				}

				useValue = useValue && info[0].bstrValue != null && info[0].bstrValue.Length > 0;
				if (useValue)
				{
					Match match = DecoratedValuePattern.Match(info[0].bstrValue);
					if (!match.Success)
					{
						fullValue = result = info[0].bstrValue;
						type = zz1dcz.zz1f1z(info[0].bstrType);
						zz1dcz.zz1f5z(property, info, ref result, ref fullValue);
					}
					else if (match.Groups[1].Success && zz148z.zz14dz)
					{
						fullValue = info[0].bstrValue;
						result = match.Groups[1].Value.Trim();
						type = zz1dcz.zz1f1z(info[0].bstrType);
					}
				}
			}
			catch (Exception)
			{
			}

			// A value that only repeats the type name says nothing
			string compactValue = result.Replace(zzcez.zz1af4zz("GQ.."), "");
			string compactType = TypeSpacingPattern.Replace(type.Replace(zzcez.zz1af4zz("GQ.."), ""), zzcez.zz1af4zz("H So."));
			if (compactValue == zzcez.zz1af4zz("dA..") + compactType + zzcez.zz1af4zz("dg.."))
				result = "";

			int lastDot = identifier.LastIndexOf('.');
			// A value that only repeats the member name, on a type ending in the owner's text, is
			// dropped.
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
				result = PointerPattern.Replace(result, zzcez.zz1af4zz("KXE d Kg.."));

			string selfPattern = zzcez.zz1af4zz("IVd1GiI hV Fomc z omUykmMlh WJDMzIjg.") + Regex.Escape(identifier) + zzcez.zz1af4zz("VSE.");
			if (new Regex(selfPattern).Match(result).Success)
				result = "";

			result = new Regex(zzcez.zz1af4zz("V w..") + Regex.Escape(identifier) + zzcez.zz1af4zz("GTh VISFVXSQ iVSId")).Replace(result, zzcez.zz1af4zz("HSo."));

			int quote = result.IndexOf('"');
			int brace = result.IndexOf('{');
			// The brace rewrite runs once, and only when the brace comes before any quote, so
			// braces inside string values stay as they are.
			if (brace >= 0 && (quote == -1 || quote > brace))
				result = BracePattern.Replace(result, zzcez.zz1af4zz("d B0 qdg.."), 1);

			result = result.Replace(zzcez.zz1af4zz("Ag.."), zzcez.zz1af4zz("VW0."));
			result = result.Replace(zzcez.zz1af4zz("Bg.."), "").Replace(zzcez.zz1af4zz("Aw.."), zzcez.zz1af4zz("VWc."));
			return result;
		}

		/// <summary>
		/// Formats a value for inline display. Trailing zeros after the decimal separator are
		/// removed, and anything longer than zz148z.zz150z is shortened.
		/// </summary>
		internal static string zz1d8z(string value, string type)
		{
			value = zz1dcz.zz151z(value, type, zz148z.zz151z, zz148z.zz152z);

			// Special case for floating point numbers - trim trailing zeros
			Match numberMatch = zz1dcz.zz1e5z.Match(value);
			// Thousands separators are present when the first captured group starts after the
			// beginning of the value.
			bool thousandsSeperators = numberMatch.Success && numberMatch.Groups.Count >= 2 && numberMatch.Groups[1].Index > 0;
			if (numberMatch.Success && !thousandsSeperators && value.EndsWith(zzcez.zz1af4zz("KQ..")))
			{
				if (value.IndexOf(NumberFormat.NumberDecimalSeparator) != -1)
				{
					value = value.TrimEnd(new char[] { '0' });
					if (value.EndsWith(NumberFormat.NumberDecimalSeparator))
						value += zzcez.zz1af4zz("KQ..");
				}
			}

			if (value.Length > zz148z.zz150z)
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
						string baseNumber = value.Substring(0, zz148z.zz150z - exponentLength - 2);

						// Get the exponent (with comma marks)
						string exponent = value.Substring(exponentStart);

						return baseNumber + zzcez.zz1af4zz("Jycn") + exponent;
					}
					else
					{
						// Still have to clip it
						return value.Substring(0, zz148z.zz150z) + zzcez.zz1af4zz("Jycn");
					}
				}

				Match shortStringMatch = ShortStringPattern.Match(value);
				if (shortStringMatch.Success)
					value = zzcez.zz1af4zz("dA..") + shortStringMatch.Groups[1].Value + zzcez.zz1af4zz("dg..");

				// Truncate value for display as this is clearly too long
				if (value.Length > zz148z.zz150z)
				{
					// Keeps both ends around the marker. With a limit of 40, that is the first 19
					// and the last 19 characters.
					return value.Substring(0, zz148z.zz150z / 2 - 1) + zzcez.zz1af4zz("Jycn") + value.Substring(value.Length - zz148z.zz150z / 2 + 1);
				}
			}

			return value;
		}

		public void Dispose()
		{
			StopStaleTimer();
		}

		public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
	}
}
