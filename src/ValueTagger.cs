/*
 * A Visual Studio editor tagger for one text view shows debugger values next to the expressions in
 * the code around the current statement. On each debugger stop, OnExpressionsDirty relexes the
 * buffer if it changed and picks a line range: the code-model function first, then the lexer's
 * function range, then ±40 lines. It collects the expressions it finds into the expressions map
 * and starts an EvaluationBatch. ContinueEvaluation requeues itself on the dispatcher so
 * EvaluatePending works in short slices. Each slice stores results in the WatchItems and raises
 * TagsChanged per line, and GetTags then reparses those lines to yield zero-width tags. After
 * break mode ends, an update timer first dims the tags and then RemoveAllTags clears the state
 * shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Timer = System.Windows.Forms.Timer;

namespace IxreLix
{
    /// <summary>
    /// A tagger that generates tags that represent Watch values (or what are
    /// believed to be Watch values).
    /// </summary>
    class ValueTagger : ITagger<ValueTag>, IWatchDisplay, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Matched against the full text of the line where a plain identifier is first collected;
        /// success sets firstLineMatched, which GetTags later copies into evaluateOnFirstLine.
        /// </summary>
        private static Regex regexFindWithinWholeIdentifier = new Regex(Protection.Decode("V1VsJF9 o a1VsI1Uh"));

        public static InlineWatchCommon ProviderTag = new InlineWatchCommon();

        // The classifier for the code within the snapshot/buffer associated with
        // this tagger.
        private IClassifier textClassifier;

        // Our text buffer.
        private ITextBuffer textBuffer;
        /// <summary>
        /// Used for the adornment layer, when the view is a WPF view, and for the Closed event that
        /// unregisters this display.
        /// </summary>
        private ITextView view;
        /// <summary>
        /// Automation root used for the code-model function lookup in OnExpressionsDirty and for
        /// the globals check that arms the scan timer in ContinueEvaluation.
        /// </summary>
        private DTE2 dte;
        /// <summary>
        /// Key under which this tagger is registered with the package and unregistered when the
        /// view closes; it is also passed to ListManager and used to look up pinned popups.
        /// </summary>
        private string filePath;

        // Are the tags stale?  If so, then they no longer really serve any purpose
        // but it is still nice to allow the user to look at them. We dim them.
        bool tagsStale;

        // The locals reported by the debugger for this file.
        Dictionary<string, LocalVariable> knownLocals;

        // Map from identifier to its first line number.
        Dictionary<string, int> firstLineOfIdentifier;

        /// <summary>
        /// Built from the whole snapshot text; it is rebuilt only when it is null or codeChanged is
        /// set, and a rebuild also discards the cached line range and locals.
        /// </summary>
        FunctionStructure lexer;
        // True iff code has been changed since the last known snapshot.
        bool codeChanged;

        // Timer used to throttle tag updates.
        Timer updateTimer;

        /// <summary>
        /// Window after lastUpdated during which GetSettleTimeLeft reports a value as still
        /// settling; with 0.4 s, a value updated 0.1 s ago has about 0.3 s left.
        /// </summary>
        internal TimeSpan settleTime = TimeSpan.FromSeconds(.4);

        /// <summary>
        /// Batch in progress, or null when nothing is being evaluated; ContinueEvaluation does
        /// nothing while it is null, so callbacks still queued after a cancel are harmless.
        /// </summary>
        EvaluationBatch evaluation;
        /// <summary>
        /// Re-entrancy counter: ContinueEvaluation returns at once while it is above zero, so a
        /// nested dispatcher pump cannot start a second EvaluatePending.
        /// </summary>
        int evaluationDepth;

        // The statement line/column the debugger last stopped at.
        int currentLine = -1;
        int currentColumn = -1;

        // The range of lines that were the most recent source of tags.
        int firstLine = -1;
        /// <summary>
        /// Exclusive upper bound: the scan stops before it and GetTags skips lines at or after it;
        /// -1 in firstLine means no range, and GetTags then yields nothing.
        /// </summary>
        int lastLine = -1;

        // Name of the function holding the current statement.
        string functionName = "";

        // Map from expression to all the data we know about it.
        Dictionary<string, WatchItem> expressions = new Dictionary<string, WatchItem>();

        /// <summary>
        /// Start of the 20-second window in which background scanning may stay on; slow code-model
        /// lookups move it later.
        /// </summary>
        DateTime createdAt = DateTime.Now;

        /// <summary>
        /// Once false it stays false, because the only assignment ANDs it with its old value; while
        /// false, a finished evaluation may arm the scan timer.
        /// </summary>
        bool backgroundScanEnabled = true;

        // Used to trigger a scan of the visible values.
        Timer scanTimer;

        // The statement line whose text was last sent.
        int lastSentLine = -1;

        // Start debug attributes we do not want to see.
        const enum_DBG_ATTRIB_FLAGS ExcludeTypes = (enum_DBG_ATTRIB_FLAGS)0xFA0000000020UL;
        // End debug attributes we do not want to see.

        static Regex valueSummaryRegex = new Regex(
            Protection.Decode("ISlxVCkmMlo mX1lW JFVs IyI4V XQhOD M nIzY nIzZ1 VSdVJ1UnVXYi"));

        /// <summary>
        /// Passing false for useUserOverride keeps the user's own regional settings from changing
        /// the decimal separator that GetDisplayText looks for.
        /// </summary>
        static NumberFormatInfo numberFormat = new CultureInfo(
            Protection.Decode("XmcmT kw."),
            false).NumberFormat;

        /// <summary>
        /// Used by GetDisplayText for non-numeric values that are too wide: group 1 of a match is
        /// kept and wrapped in fixed text.
        /// </summary>
        static Regex abbreviateRegex = new Regex(
            Protection.Decode("V 1 V0 VWwj VFomc1hWVFo m cykmM l hWI1Vs I zZVbCMhVFc2ViR1G 1RXG1YjG yJVbCNVdlVsIx0."),
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Applied to the type name in EvaluateToString before the value is compared with the
        /// wrapped type.
        /// </summary>
        static Regex typeSpacingRegex = new Regex(
            Protection.Decode("V1R a J nM6JlNWV FomczomUykm M lhVJ 1YkVFom czomUykmMlhWV XQhJyMiVXYd"));

        /// <summary>
        /// Its matches are removed from every value at the end of EvaluateToString.
        /// </summary>
        static Regex memberPrefixRegex = new Regex(
            Protection.Decode("VylxV CkmMlomX1 lWd D E ldlV sJHRU VxpWJBpUV3ZWJHY."));

        /// <summary>
        /// Its matches are removed only when no rule produced the value.
        /// </summary>
        static Regex structNameRegex = new Regex(
            Protection.Decode("VylxVC k mMlomX1l WdDEl dlVsJA.."));

        /// <summary>
        /// Its matches are removed from every value at the end of EvaluateToString.
        /// </summary>
        static Regex leadingZeroRegex = new Regex(
            Protection.Decode("KX F UK SYyWi ZfWVZ 0MSV2GSE 4NnR1G3VFGyI."));

        /// <summary>
        /// Its matches are rewritten only when no rule produced the value.
        /// </summary>
        static Regex valueSuffixRegex = new Regex(
            Protection.Decode("VV spcSE4Myl0LXZ ZOCI kIVRaJl8pJjJWJCI."));

        /// <summary>
        /// Only its first match is replaced, and only when the value has a '{' that comes before
        /// any '"'.
        /// </summary>
        static Regex openBraceRegex = new Regex(
            Protection.Decode("d Bk hVFd2ViQiGXY."));

        /// <summary>
        /// Raised once per dirty line by EvaluatePending and once over the whole buffer by
        /// RemoveAllTags; the editor reacts by calling GetTags again.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;
        #endregion

        #region Nested types
        // A value shown in the view, sorted by its position in the text.
        private class InlineValue : IComparable
        {
            /// <summary>
            /// Absolute offset in the view's snapshot of the end of the tagged expression, where
            /// SendAnnotatedText inserts the value.
            /// </summary>
            public int Position;
            public string value;
            /// <summary>
            /// Orders values by ascending position; the cast throws if compared with any other
            /// type.
            /// </summary>
            public int CompareTo(object obj)
            {
                // Positions are non-negative snapshot offsets, so this subtraction cannot
                // overflow.
                return Position - ((InlineValue)obj).Position;
            }
        }

        /// <summary>
        /// The state of one round of evaluation started by OnExpressionsDirty.
        /// </summary>
        private class EvaluationBatch
        {
            /// <summary>
            /// Expression context from the debugger stop; every ParseText in the batch goes through
            /// it.
            /// </summary>
            public IDebugExpressionContext2 Context;

            // expression to evaluation results.
            public Dictionary<string, WatchValue> Results = new Dictionary<string, WatchValue>();

            // Lines scheduled for update.
            public HashSet<int> DirtyLines = new HashSet<int>();

            // Expressions already submitted for evaluation.
            public HashSet<string> Submitted = new HashSet<string>();

            /// <summary>
            /// While true, only items that already have a value are submitted; after the first
            /// flush, only items with an empty value are submitted. This refreshes values already
            /// on screen first.
            /// </summary>
            public bool FirstPass = true;

            /// <summary>
            /// Lets a pass that ran out of time still publish its results once 500 ms have passed
            /// since the last flush.
            /// </summary>
            public DateTime LastFlush = DateTime.Now;

            /// <summary>
            /// The lookup collections start empty and FirstPass starts true, so each new batch
            /// begins with the refresh of values already shown.
            /// </summary>
            public EvaluationBatch(IDebugExpressionContext2 context) { Context = context; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// A factory invokes us and gives us our access to Visual Studio
        /// </summary>
        /// <param name="classifier">classifier that returns the different
        /// types of lexical items for you.</param>
        /// <param name="textView">text view containing the text buffer.</param>
        /// <param name="buffer">the text buffer containing the code we
        /// analyze.</param>
        internal ValueTagger(IClassifier classifier, ITextView textView, ITextBuffer buffer)
        {
            // These three are stored before the exception check, so even an inert tagger can
            // answer GetTags, which then yields nothing because currentLine stays -1.
            textClassifier = classifier;
            textBuffer = buffer;
            view = textView;
            if (IxreLixPackage.exception_encountered)
                return;

            try
            {
                Logger.Write(Protection.Decode("PGhnbG1rb lxtY m dgGU 9aZ W5eTV pgYF5rJycn"));
                // The handler only sets codeChanged; the relex waits until the next debugger stop.
                textBuffer.Changed += OnBufferChanged;

                // If this lookup fails or yields null, the catch below handles it and nothing
                // after it is wired up.
                ITextDocument document = buffer.Properties.GetProperty(typeof(ITextDocument)) as ITextDocument;
                // A missing document makes this line throw, and the catch then leaves the view
                // without a Closed handler and unregistered.
                filePath = document.FilePath;
                Logger.Write(string.Format(Protection.Decode("GRlf a GsZdCl2Jycn"), filePath));

                // Looked up once here; the later code-model lookup and the globals check use it
                // without checking it for null.
                dte = Package.GetGlobalService(typeof(SDTE)) as DTE2;
                view.Closed += OnViewClosed;

                // Ticks every 40 ms when enabled and calls SendAnnotatedText.
                scanTimer = new Timer();
                // The scan timer is enabled only when an evaluation completes and disables itself
                // in its tick, so each enable yields a single send.
                scanTimer.Interval = 40; /*ms*/
                scanTimer.Tick += OnScanTimerTick;
                scanTimer.Enabled = false;

                // Registered under the file path; the package reaches this object through
                // IWatchDisplay by that key.
                IxreLixPackage.Instance.RegisterDisplay(filePath, this);
                IxreLixPackage.Instance.Kick(100);

                Logger.Write(Protection.Decode("T1 plbl5NWmBgXm sZ XGh nbG1rb lxtY mhnG V1oZ14nJyc."));
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }

        /// <summary>
        /// Does no relex or tag removal itself; OnExpressionsDirty sees the flag on the next stop
        /// and rebuilds the lexer and the line range.
        /// </summary>
        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;
            try
            {
                Logger.Write(string.Format(Protection.Decode("WFtuX19ea1g8Y VpnYF5dGV9oaxl0KXYn Jyc."), filePath));

                codeChanged = true;

                Logger.Write(string.Format(Protection.Decode("WF tuX19ea1g8Y VpnYF5dG V9 o axl0KXYZX2JnYmxhXl0n"), filePath));
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }

        /// <summary>
        /// Unregisters the display by file path; the update timer is stopped separately in Dispose.
        /// </summary>
        void OnViewClosed(object sender, EventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;

            try
            {
                Logger.Write(string.Format(Protection.Decode("WG1ecW1 PYl 5wW Dx laGxeXRlfaGs ZdCl2Jycn"), filePath));

                IxreLixPackage.Instance.UnregisterDisplay(filePath);

                Logger.Write(string.Format(Protection.Decode("WG1ecW1 P Yl5 wW Dxl a GxeXRlf aGsZdC l2 GV9iZ2JsYV5dJw.."), filePath));
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }
        #endregion

        /// <summary>
        /// Get the time left until the value of the identifier counts as settled.
        /// </summary>
        /// <param name="identifier"></param>
        /// <returns></returns>
        public TimeSpan? GetSettleTimeLeft(string identifier)
        {
            // Returns null for unknown identifiers and for values updated at least settleTime ago.
            WatchItem entry;
            if (expressions.TryGetValue(identifier, out entry))
            {
                var age = DateTime.Now - entry.lastUpdated;
                if (age < settleTime)
                {
                    // DateTime.Now is read again here, so the result can be a little smaller than
                    // settleTime minus the age computed above.
                    return entry.lastUpdated + settleTime - DateTime.Now;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares the content type's string form with one fixed name, so locals are wanted only
        /// for buffers of that content type.
        /// </summary>
        public bool WantsLocals()
        {
            return textBuffer.ContentType.ToString() == Protection.Decode("PC g8JCQ.");
        }

        /// <summary>
        /// Parses the code around the current statement to identify which
        /// names are there and where, so that Watch data can be displayed
        /// while the program runs under the debugger.
        /// </summary>
        /// <param name="statementLineNumber">line number of the statement</param>
        /// <param name="statementColumn">column number of the statement</param>
        /// <param name="expressionContext">for use in evaluating variables.</param>
        /// <param name="localVariables">the variables which are in scope.</param>
        public void OnExpressionsDirty(
            uint statementLineNumber,
            uint statementColumn,
            IDebugExpressionContext2 expressionContext,
            LocalVariable[] localVariables)
        {
            if (IxreLixPackage.exception_encountered)
                return;

            try
            {
                Logger.Write(string.Format(Protection.Decode("SGc,cW l rXmxsYmhn bD1ia21yMxl0KX YzdCp 2M 3QrdicnJw.."), filePath, statementLineNumber, statementColumn));

                // A new stop cancels any pending dim or remove, clears the dimmed state on
                // existing adornments and drops the previous batch before any new work starts.
                StopUpdateTimer();
                SetStale(false);
                CancelEvaluation();

                bool relexed = false;
                // The lexer always sees the whole current snapshot text, so line numbers it
                // returns match the buffer as it is now.
                if (lexer == null || codeChanged)
                {
                    lexer = new FunctionStructure(
                        textBuffer.ContentType.ToString(),
                        textBuffer.CurrentSnapshot.GetText(),
                        filePath);
                    codeChanged = false;
                    relexed = true;
                }

                // The statement line is zero-based here; the code-model and lexer lookups below
                // add 1.
                currentLine = (int)statementLineNumber;
                currentColumn = (int)statementColumn;

                if (relexed || firstLine > currentLine || currentLine >= lastLine)
                {
                    firstLine = -1;
                    lastLine = -1;
                    functionName = "";
                }
                else
                {
                    Logger.Write(string.Format(
                        Protection.Decode("TFx oaV4 ZX2 hrG XQp dhlrXmZaY md s GW1hX hlsWmZeGV9o axllYmdeGXQqdjMZdCt2GW1oGXQsdg.."),
                        filePath, currentLine, firstLine, lastLine));
                }

                // If we do not have bounds around the current statement, then
                // determine the start/end of the current function.
                if (firstLine == -1
                    && Settings.checkCount >= 2 // repeated problems
                    )
                {
                    Logger.Write(string.Format(
                        Protection.Decode("Qm B naG tiZ2AZPGhdXj1IR h lfaG sZd C l2GV1 uXhltaB le cV xebGxib14ZZVpgbCc."),
                        filePath
                        ));
                }
                else if (firstLine == -1)
                {
                    Logger.Write(string.Format(
                        Protection.Decode("RWh oZGJnYBlu aRk8aF1e PUh GGV9oa xl 0KXYnJyc."), filePath
                        ));

                    // Timed so slow lookups can be counted in Settings.checkCount and added to
                    // createdAt.
                    var stopwatch = Stopwatch.StartNew();

                    try
                    {
                        CodeElement function = null;
                        // The second argument is the view kind; any exception from opening the
                        // window or reading its code model goes to the catch below and leaves
                        // firstLine at -1.
                        Window codeWindow = dte.ItemOperations.OpenFile(filePath, Protection.Decode("dDAvLio6 M Ck sJi kv Pi 4mKio9KiYxPjs9Ji kpOik 8 Mik-Ky8,OnY."));
                        if (codeWindow != null)
                        {
                            var codeModel = codeWindow.Document.ProjectItem.FileCodeModel;
                            var selection = (TextSelection)codeWindow.Document.Selection;
                            var editPoint = selection.ActivePoint.CreateEditPoint();
                            // since C++ doesn't treat the newline following a function close curly
                            // as part of the function, it isn't clear which of the lines is part
                            // of the function, so we try both to find the element.
                            for (int offset = 0; function == null && offset <= 1; offset++)
                            {
                                editPoint.MoveToLineAndOffset((int)statementLineNumber + offset + 1, 1);
                                if (offset == 0)
                                {
                                    // Only the first attempt swallows its exception. A throw on
                                    // the second reaches the outer catch, which leaves firstLine
                                    // at -1 so the lexer range is used.
                                    try
                                    {
                                        function = codeModel.CodeElementFromPoint(editPoint, vsCMElement.vsCMElementFunction);
                                    }
                                    catch (Exception) { }
                                    continue;
                                }
                                function = codeModel.CodeElementFromPoint(editPoint, vsCMElement.vsCMElementFunction);
                            }
                        }
                        else
                        {
                            Logger.Write(string.Format(
                                Protection.Decode("Qm1eZkhpXmt abWJoZ2wnSGleZ z9 iZV4ZX1piZW5rX hl faGsZdCl2"),
                                filePath
                                ));
                        }
                        // A null function leaves firstLine at -1, so the lexer decides the range.
                        if (function == null)
                        {
                            if (codeWindow != null)
                                Logger.Write(string.Format(
                                    Protection.Decode("PG hdXj1I Rhl laGh kbm kZX1piZW5rXhlf aGsZdCl2"),
                                    filePath
                                    ));
                        }
                        else if (function.Kind != vsCMElement.vsCMElementFunction)
                        {
                            Logger.Write(string.Format(
                                Protection.Decode("PGhdX j 1IR h lmYmxmW m1cYRlf a GsZdCl2Mxl0KnYZbWg ZdC t2 GSFkYmddGXQsdiI."),
                                filePath,
                                function.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1,
                                function.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line,
                                function.Kind.ToString()
                            ));
                        }
                        else
                        {
                            firstLine = function.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes).Line - 1;
                            lastLine = function.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes).Line;
                            functionName = function.FullName;

                            Logger.Write(string.Format(
                                Protection.Decode("P G hd Xj1I Rhll a G hk bmkZbG5cXF5 s bBlfaGsZdC l2Mxl0KnY ZbWg ZdCt2G SF kYmd dGXQsdjMZdC12NBl0LnYi"),
                                filePath, firstLine, lastLine, function.Kind.ToString(), function.Name, function.FullName
                            ));
                            // Keeps lastLine a valid snapshot line number for the scan below and
                            // the lines re-tagged after evaluation.
                            lastLine = Math.Min(lastLine, textBuffer.CurrentSnapshot.LineCount - 1);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(string.Format(
                            Protection.Decode("PG hdXj1I RhllaGhk bmkZXnF cXmltYm hnGV9oaxl0KXYzGXQqdg.."), filePath, ex.ToString()
                            ));
                    }
                    stopwatch.Stop();

                    // Computed from ticks and Frequency, which gives whole milliseconds.
                    var elapsedMs = (stopwatch.ElapsedTicks * 1000 / Stopwatch.Frequency);
                    Logger.Write(string.Format(
                        Protection.Decode("PG hd Xj1 IR hllaGhkbmkZX2hrGXQ pdhltaG h kGXQqdmZsAw.."),
                        filePath, elapsedMs
                        ));
                    // The elapsed time is logged above and compared below. It moves createdAt on,
                    // so slow lookups do not use up the background-scan window.
                    createdAt = createdAt.AddMilliseconds(elapsedMs);
                    // A lookup over 10 s bumps the counter tested above. Once it reaches 2, the
                    // code-model lookup is skipped and the lexer decides the range.
                    if (elapsedMs > 10000)
                    {
                        Settings.checkCount++;
                    }
                }

                if (firstLine == -1)
                {
                    // Let the lexer find the range around the statement.
                    int lineCount = textBuffer.CurrentSnapshot.LineCount;
                    // The lexer takes one-based lines; a StartLine of 0 leaves firstLine at -1,
                    // which sends control to the ±40 default below.
                    FunctionRange range = lexer.FindFunction((int)statementLineNumber + 1, lineCount);
                    firstLine = range.StartLine - 1;
                    // An EndLine of -1 means the lexer found no end, so the range runs to the
                    // buffer's last line; otherwise EndLine 12 gives lastLine 11.
                    lastLine = (range.EndLine == -1 ? lineCount : range.EndLine) - 1;
                    Logger.Write(string.Format(
                        Protection.Decode("SVprbF5rGV9oaxl 0KXYZZWJn Xhl0KnYZbFpybDMZdC t2GW1oGX Qsdg.."),
                        filePath, statementLineNumber, firstLine, lastLine
                        ));
                }

                if (firstLine == -1)
                {
                    // Default to +-40 lines around the statement.
                    firstLine = Math.Max(0, currentLine - 40);
                    // With currentLine 25 in a 50-line buffer, the range is 0..49, and 49 is
                    // excluded from the scan.
                    lastLine = Math.Min(currentLine + 40, textBuffer.CurrentSnapshot.LineCount - 1);
                    Logger.Write(string.Format(
                        Protection.Decode("P1plZVtaXG Q ZX 2hrGXQpdhllYmdeGXQqdj MZ dCt 2GW 1oGXQsdg.."),
                        filePath, currentLine, firstLine, lastLine
                        ));
                }

                // Tells the list the function whose values follow; an empty name means no function
                // was identified.
                ListManager.Instance.SetScope(filePath, functionName);

                // Locals are rebuilt only on the first stop or after a relex. On later stops, new
                // locals are merged in the else branch of the scan below.
                if (knownLocals == null | relexed)
                {
                    knownLocals = new Dictionary<string, LocalVariable>();
                    foreach (var local in localVariables)
                    {
                        // When two locals share a name, the later one in the array wins.
                        knownLocals[local.Name] = local;
                    }
                }

                // One accumulator is used for the whole scan, so its state carries across tokens
                // and across lines.
                ExpressionAccumulator parser = new ExpressionAccumulator();
                // The scan runs only while expressions is empty, after construction or
                // RemoveAllTags; later stops keep the collected expressions and only merge in new
                // locals.
                if (expressions.Count == 0)
                {
                    int identifiersFound = 0;

                    firstLineOfIdentifier = new Dictionary<string, int>();

                    for (int lineNumber = firstLine; lineNumber < lastLine; lineNumber++)
                    {
                        ITextSnapshotLine line = textBuffer.CurrentSnapshot.GetLineFromLineNumber(lineNumber);

                        // Each line is tokenized with the classifier on its own, so
                        // classifications come from the current snapshot.
                        var tokens = new LineTokenizer(
                            line,
                            textClassifier,
                            textBuffer.ContentType.ToString());

                        for (int j = 0; j < tokens.Count; j++)
                        {
                            SnapshotPoint start, end;
                            string token, className, nextToken, nextClassName;
                            tokens.GetToken(j, out start, out end, out token, out className, out nextToken, out nextClassName);
                            // A name is recorded when the next token has the tested classification
                            // and the current token does not end in either excluded ending.
                            if (nextToken != null && nextClassName == Protection.Decode("Yl1 eZ21iX2Jeaw..")
                                && !token.EndsWith(Protection.Decode("Jw.."))
                                && !token.EndsWith(Protection.Decode("Jjc."))
                                )
                            {
                                // Lines are scanned top to bottom, so the first recorded line is
                                // kept.
                                if (!firstLineOfIdentifier.ContainsKey(nextToken))
                                    firstLineOfIdentifier[nextToken] = lineNumber;
                                LocalVariable local;
                                if (knownLocals.TryGetValue(nextToken, out local))
                                {
                                    // A Line of 0 is treated as unset, so only the first matching
                                    // line in the range is assigned.
                                    if (local.Line == 0)
                                        local.Line = lineNumber;
                                }
                            }

                            int backtrack = 0;
                            int overhang = 0;
                            string expression = ParseExpression(parser, lineNumber, token, className, nextToken, nextClassName, out backtrack, out overhang);
                            if (expression != "")
                            {
                                // Moving j back makes start, end and token refer to the earlier
                                // token where the expression begins; the loop's j++ then resumes
                                // after it.
                                if (backtrack != 0)
                                {
                                    j -= backtrack;
                                    tokens.GetToken(j, out start, out end, out token, out className, out nextToken, out nextClassName);
                                }
                                // New expressions are counted in identifiersFound; repeats only
                                // get another line number below.
                                var entry = GetOrAddExpression(expression, line, lineNumber, ref identifiersFound);

                                entry.lineNumbers.Add(lineNumber);
                                Logger.Write(string.Format(
                                   Protection.Decode("P2hu Z 10ZdCl2GWhnG WViZ1 4ZdCp2Aw.."),
                                   expression, lineNumber
                                   ));

                                // An expression with this ending also registers its prefix on the
                                // same line, so the prefix is evaluated and GetTags can fall back
                                // to it when the full expression has no value.
                                if (expression.EndsWith(Protection.Decode("ISI.")))
                                {
                                    var stemEntry = GetOrAddExpression(entry.prefix, line, lineNumber, ref identifiersFound);
                                    stemEntry.lineNumbers.Add(lineNumber);
                                    Logger.Write(string.Format(
                                        Protection.Decode("P2huZ10ZdCl 2GS FbWmxe Ql1e Z21iX2Jea y I ZaGcZZWJnXhl0KnYD"),
                                        entry.prefix, lineNumber
                                        ));
                                }
                            }
                        }
                    }

                    Logger.Write(string.Format(
                        Protection.Decode("P2 huZ10ZdCl2 GV5xaWteb Gx iaG chbCIZW15t cF 5eZ xllYmd eG XQ qdhlaZ10ZZWJnXhl0K3YD"),
                        identifiersFound, firstLine, lastLine
                        ));
                    // Stays on only if no identifiers were found and createdAt is less than 20 s
                    // old; a 5 s code-model lookup earlier makes the window end 25 s after
                    // creation.
                    backgroundScanEnabled = backgroundScanEnabled && identifiersFound == 0 && createdAt.AddSeconds(20) > DateTime.Now;
                    if (backgroundScanEnabled)
                        IxreLixPackage.Instance.Kick(250);
                }
                else
                {
                    // A new local is merged only if the scan recorded its name; a local that never
                    // appeared in the range stays out of knownLocals.
                    foreach (var local in localVariables)
                    {
                        int lineOfLocal;
                        if (!knownLocals.ContainsKey(local.Name))
                        {
                            if (firstLineOfIdentifier.TryGetValue(local.Name, out lineOfLocal))
                            {
                                local.Line = lineOfLocal;
                                knownLocals[local.Name] = local;

                                // (Progressively update the first line it occurs
                                // on.)
                                WatchItem entry;
                                // A shown local that already has an entry gets this line added and
                                // its lineNumber lowered to it, which moves where EvaluatePending
                                // starts evaluating it.
                                if (local.IsShown && expressions.TryGetValue(
                                    local.Name,
                                    out entry))
                                {
                                    entry.lineNumbers.Add(lineOfLocal);
                                    entry.lineNumber = Math.Min(
                                        entry.lineNumber,
                                        lineOfLocal);
                                }
                            }
                        }
                    }
                }

                // For each pinned popup entered by the user, if it isn't already
                // in our list of values, then add it back in again.
                Dictionary<string, PinnedPopup> pinnedPopups;
                // Pinned popups are stored per file and function, so only those for the current
                // function are restored.
                if (Settings.pinnedPopups.TryGetValue(
                    Utility.ParsedFileName(filePath, functionName),
                    out pinnedPopups))
                {
                    foreach (var kvp in pinnedPopups)
                    {
                        var identifier = kvp.Value.identifier;
                        WatchItem entry;
                        // Only user-entered popups missing from the map are added, and they are
                        // anchored at firstLine.
                        if (kvp.Value.isUserEntered &&
                            !expressions.TryGetValue(identifier, out entry))
                        {
                            entry = new WatchItem(identifier);
                            entry.lineNumbers = new HashSet<int>();
                            entry.lineNumbers.Add(firstLine);
                            entry.lineNumber = firstLine;
                            expressions[identifier] = entry;
                            Logger.Write(string.Format(
                                Protection.Decode("O l 1dXl0ZbmxeayZeZ2 1ea1 5dGWJdX md t Yl 9i XmsZd Cl2GV9 oaxllYmdeGXQqdgM."),
                                identifier, firstLine
                                ));
                        }
                    }
                }

                // Start evaluating the collected expressions.
                BeginEvaluation(expressionContext);

                Logger.Write(Protection.Decode("SGc,cWlrXmxsYmhn bD1ia21yGV9i Z2JsYV 5dJw.."));
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }

        /// <summary>
        /// Returns the existing entry, or creates and stores one; the counter goes up only on
        /// creation.
        /// </summary>
        private WatchItem GetOrAddExpression(
            string expression,
            ITextSnapshotLine line,
            int lineNumber,
            ref int numIdentifiersFound)
        {
            WatchItem entry;
            if (!expressions.TryGetValue(expression, out entry))
            {
                entry = new WatchItem(expression);
                entry.lineNumbers = new HashSet<int>();

                // For a compound expression the line comes from its prefix entry if that already
                // exists, else from firstLine; a plain identifier takes the line it was found on.
                if (entry.prefix != expression)
                {
                    WatchItem stem;
                    if (expressions.TryGetValue(entry.prefix, out stem))
                    {
                        entry.lineNumber = stem.lineNumber;
                    }
                    else
                    {
                        entry.lineNumber = firstLine;
                    }
                }
                else
                {
                    entry.lineNumber = lineNumber;
                    // Only plain identifiers get firstLineMatched, and only on creation, so later
                    // occurrences never change it.
                    entry.firstLineMatched = regexFindWithinWholeIdentifier.Match(
                        line.Extent.GetText()
                        ).Success;
                }
                expressions[expression] = entry;

                ++numIdentifiersFound;
            }
            return entry;
        }

        public bool AreTagsStale()
        {
            return tagsStale;
        }

        /// <summary>
        /// The flag is set first, so StartUpdateTimer picks the 1100 ms interval after a dim; each
        /// adornment on the layer of the right type and the list are then updated.
        /// </summary>
        public void SetStale(bool isStale)
        {
            tagsStale = isStale;
            var wpfView = this.view as IWpfTextView;
            if (wpfView != null)
            {
                var layer = wpfView.GetAdornmentLayer(Protection.Decode("Pmd t a2JaZ0JnZ WJnXlBa bVxhOl 1 o a 2dmX mdtRVpyXms."));
                if (layer != null)
                {
                    foreach (var element in layer.Elements)
                    {
                        var adornment = element.Adornment as IxreLixUIElement;
                        if (adornment != null)
                        {
                            adornment.SetStale(isStale);
                        }
                    }
                }
            }
            ListManager.Instance.SetStale(isStale);
        }

        /// <summary>
        /// Armed by ContinueEvaluation when a batch finishes; each enable leads to one
        /// SendAnnotatedText.
        /// </summary>
        void OnScanTimerTick(object sender, EventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;

            try
            {
                // Disabled before sending so the 40 ms timer does not fire again while
                // SendAnnotatedText runs.
                scanTimer.Enabled = false;
                SendAnnotatedText();
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }

        /// <summary>
        /// Sends the text of the file with the values currently shown in the
        /// view inserted after their expressions.
        /// </summary>
        public void SendAnnotatedText()
        {
            // Built from the adornments now on screen, so only values the view currently shows are
            // inserted.
            var shownValues = new List<InlineValue>();
            var wpfView = view as IWpfTextView;
            if (wpfView != null)
            {
                var layer = wpfView.GetAdornmentLayer(Protection.Decode("Pmdta2J aZ 0Jn ZWJnXlBa bVxhOl1o a2dmXmd tRVpyXms."));
                if (layer != null)
                {
                    foreach (var element in layer.Elements)
                    {
                        var adornment = element.Adornment as IxreLixUIElement;
                        if (adornment != null)
                        {
                            shownValues.Add(new InlineValue()
                            {
                                Position = adornment._payload._tagSpan.GetEndPoint(wpfView.TextSnapshot).Position,
                                value = adornment._payload._value
                            });
                        }
                    }
                }
            }
            // The ascending order is what the shift arithmetic below depends on.
            shownValues.Sort();
            string text = textBuffer.CurrentSnapshot.GetText();
            int shift = 0;
            foreach (var shown in shownValues)
            {
                text = text.Insert(shown.Position + shift, Protection.Decode("GTU1 NRk.") + shown.value + Protection.Decode("GTc 3Nxk."));
                // The 10 must equal the combined length of the two strings wrapped around each
                // value. Positions come from the unmodified snapshot, so each insert is shifted by
                // everything inserted before it. That only holds because the list was sorted
                // ascending above.
                shift += shown.value.Length + 10;
            }

            // Connects lazily on first use; a failed connect throws to the caller, which in the
            // tick handler is reported through ShowExceptionMsg.
            if (!IxreLixPackage.Instance.QAPipe.IsConnected)
                IxreLixPackage.Instance.QAPipe.Connect();

            // Text is written only when the statement line differs from the last one this tagger
            // wrote.
            if (lastSentLine != currentLine)
            {
                // The frame is a 4-byte length from BitConverter in machine byte order, followed
                // by the UTF-8 bytes of the annotated text.
                byte[] textBytes = Encoding.UTF8.GetBytes(text);
                byte[] lengthBytes = BitConverter.GetBytes(textBytes.Length);
                IxreLixPackage.Instance.QAPipe.Write(lengthBytes, 0, lengthBytes.Length);
                IxreLixPackage.Instance.QAPipe.Write(textBytes, 0, textBytes.Length);
            }
            // Updated even when nothing was written, so repeated ticks for the same statement line
            // send nothing.
            lastSentLine = currentLine;
        }

        #region Accessors/Reset
        /// <summary>
        /// Values stay visible after the debuggee resumes; the update timer dims them after 400 ms
        /// and removes them after a further 1100 ms unless another stop comes first.
        /// </summary>
        public void OnExitBreakMode()
        {
            if (IxreLixPackage.exception_encountered)
                return;

            try
            {
                Logger.Write(Protection.Decode("SGc,c WJtO2te Wm R GaF1eJycn"));

                CancelEvaluation();

                StartUpdateTimer();

                Logger.Write(Protection.Decode("S Gc, cW JtO 2t eWmRGaF1eGV9 iZ 2 JsYV5dJw.."));
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }

        /// <summary>
        /// Any previous timer is disposed first, so at most one update timer exists at a time.
        /// </summary>
        void StartUpdateTimer()
        {
            StopUpdateTimer();
            updateTimer = new Timer();
            // Update the tags in a little while.
            updateTimer.Interval = tagsStale ? 1100 : 400; // ms
            updateTimer.Tick += OnUpdateTimerTick;
            updateTimer.Enabled = true;
        }

        /// <summary>
        /// Safe to call when no timer exists; it is called on every stop and from each tick.
        /// </summary>
        void StopUpdateTimer()
        {
            if (updateTimer != null)
            {
                updateTimer.Stop();
                updateTimer.Dispose();
                updateTimer = null;
            }
        }

        /// <summary>
        /// Invoked when the timer goes off: first dims the tags, then removes
        /// them.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnUpdateTimerTick(object sender, EventArgs e)
        {
            if (IxreLixPackage.exception_encountered)
                return;

            try
            {
                Logger.Write(Protection.Decode("T1plbl5NWmBgXmsn WG1iZ l5rWE1 iXGQ."));

                StopUpdateTimer();
                if (!tagsStale)
                {
                    SetStale(true);
                    StartUpdateTimer();
                }
                else
                    RemoveAllTags();
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Shared by the scan and GetTags so both turn the same tokens into the same expression
        /// strings, which are the keys of expressions.
        /// </summary>
        private string ParseExpression(
            ExpressionAccumulator parser,
            int lineNumber,
            string token,
            string className,
            string nextToken,
            string nextClassName,
            out int backtrack,
            out int overhang)
        {
            LocalVariable local = null;
            // A known local on its first line is taken as a single token. Reset is called on the
            // parser before returning, and no backtrack or overhang is reported.
            if (knownLocals.TryGetValue(token, out local) && local.IsShown && lineNumber == local.Line)
            {
                backtrack = 0;
                overhang = 0;
                parser.Reset();
                return token;
            }
            return parser.ProcessToken(token, className, nextToken, nextClassName, out backtrack, out overhang);
        }

        /// <summary>
        /// Replaces any earlier batch; the first slice runs later from the dispatcher queue, not
        /// inside this call.
        /// </summary>
        private void BeginEvaluation(IDebugExpressionContext2 expressionContext)
        {
            Logger.Write(Protection.Decode("TG1aa21AXm1 PWmV uXmxQaGtkXmsn"));
            evaluation = new EvaluationBatch(expressionContext);

            // The Input priority gives the UI a chance to run while we
            // continue evaluating.
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Input,
                new System.Action(ContinueEvaluation));
        }

        /// <summary>
        /// Nulling the field stops the batch at its next ContinueEvaluation; results not yet
        /// flushed are dropped.
        /// </summary>
        private void CancelEvaluation()
        {
            Logger.Write(Protection.Decode("T G1oaUB eb U9aZW5ebFBoa2Reayc."));
            evaluation = null;
        }

        /// <summary>
        /// Runs one EvaluatePending slice per dispatcher callback and requeues itself until every
        /// expression has been submitted.
        /// </summary>
        private void ContinueEvaluation()
        {
            if (IxreLixPackage.exception_encountered)
                return;

            try
            {
                if (evaluation != null)
                {
                    // guard against another invocation of ourself
                    if (evaluationDepth > 0)
                        return;
                    ++evaluationDepth;
                    try
                    {
                        Logger.Write(Protection.Decode("SG dC X WV eGVxa ZWJnYBlAXm1PWmVuXmx QaGtkXmtFaGhpJw.."));
                        EvaluatePending();
                        // The batch ends when the submitted set is as large as the map; the scan
                        // timer is armed only when the tested global variable exists and
                        // background scanning is off.
                        if (evaluation.Submitted.Count == expressions.Count)
                        {
                            Logger.Write(Protection.Decode("SGdCXW V eGVxl XlprYmdg G XBoa2R eaxlsbVptXic."));
                            evaluation = null; // termination
                            if (dte.Globals.get_VariableExists(Protection.Decode("Pmdta2JaZ0JnZW JnXlBabVxhTV5s bUZoXV4.")) && !backgroundScanEnabled)
                                scanTimer.Enabled = true;
                        }
                        else
                        {
                            // Input priority lets keyboard and mouse input run between slices.
                            Dispatcher.CurrentDispatcher.BeginInvoke(
                            DispatcherPriority.Input,
                            new System.Action(ContinueEvaluation));
                        }
                    }
                    finally
                    {
                        --evaluationDepth;
                    }
                }
            }
            catch (Exception ex)
            {
                // Dropping the batch on any exception ends the evaluation loop, because nothing
                // requeues it.
                evaluation = null;
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }

        /// <summary>
        /// Walks the expressions in dictionary order, submits those the current pass allows, and
        /// flushes results to the WatchItems and the editor when the flush test at the end passes.
        /// </summary>
        private void EvaluatePending()
        {
            bool timedOut = false;
            Stopwatch total = Stopwatch.StartNew();

            foreach (var pair in expressions)
            {
                // Each dispatcher callback spends at most about 12 ms here. The remaining
                // expressions are picked up by the next ContinueEvaluation queued after this call.
                if (total.ElapsedMilliseconds > 12)
                {
                    timedOut = true;
                    break;  // Give up the CPU and come back later.
                }

                string error;
                uint errorIndex;
                var expression = pair.Key;
                var identifier = pair.Value;

                if (!evaluation.Submitted.Contains(expression))
                {
                    // With FirstPass true, only items with a value pass; with FirstPass false,
                    // only items whose value is empty pass.
                    if ((!evaluation.FirstPass || identifier.value != "") &&
                        (evaluation.FirstPass || identifier.value == ""))
                    {
                        if (expression == Protection.Decode("XGta bG FYXmdta2JaZ1hiZ2ViZ15YcFptXGE."))
                        {
                            int zero = 0, one = 1;
                            int quotient = one / zero;
                        }

                        // Marked before evaluating, so an expression that fails or is skipped
                        // below is not tried again in this batch.
                        evaluation.Submitted.Add(expression);

                        // Before the statement reaches an identifier's first line, a known local
                        // gets an empty result instead of being evaluated. With evaluateOnFirstLine
                        // set, reaching the first line is enough. Without it, the statement must be
                        // past that line.
                        if (identifier.evaluateOnFirstLine && currentLine < identifier.lineNumber ||
                            !identifier.evaluateOnFirstLine && currentLine <= identifier.lineNumber)
                            if (knownLocals.ContainsKey(identifier.prefix))
                            {
                                // An empty result flows through the flush like any other, clearing
                                // the stored value so GetTags shows no tag for it.
                                evaluation.Results[expression] = new WatchValue("", "", "");
                                continue;
                            }

                        string value = null;
                        string fullValue = null;

                        var stopwatch = Stopwatch.StartNew();

                        string textToParse = expression;
                        if (expression.EndsWith(Protection.Decode("ISI.")))
                        {
                            // Starts three from the end to skip the two-character ending checked
                            // above, then walks back over the identifier. Example: in a
                            // 10-character expression whose last identifier covers indices 4 to 7,
                            // position stops at 3, suffixStart is 4, and the suffix length is 10 -
                            // 3 - 3 = 4.
                            int position = expression.Length - 3;
                            while (position >= 0 && (expression[position] == '_' || char.IsLetterOrDigit(expression[position])))
                            {
                                position--;
                            }
                            int suffixStart = position + 1;
                            // The substring runs from suffixStart to just before the ending.
                            string identifierSuffix = expression.Substring(suffixStart, expression.Length - position - 3);

                            if (Settings.IsAccessor(identifierSuffix))
                            {
                                // Walks back over '.', '-' and '>' characters so the accessor text
                                // between the object and the suffix can be compared with the two
                                // accessor forms.
                                while (position >= 0 && (expression[position] == '.' || expression[position] == '-' || expression[position] == '>'))
                                {
                                    position--;
                                }
                                int accessorStart = position + 1;
                                string accessor = expression.Substring(accessorStart, suffixStart - accessorStart);
                                if (accessor == Protection.Decode("Jw..")
                                    || accessor == Protection.Decode("Jjc."))
                                {
                                    // The object part is evaluated on its own so its type can pick
                                    // a rule for the suffix.
                                    string theObject = expression.Substring(0, accessorStart);

                                    IDebugExpression2 objectExpression;
                                    // Radix 10 here and in GetPropertyInfo below means numbers are
                                    // parsed and shown in decimal.
                                    if (evaluation.Context.ParseText(
                                        theObject,
                                        enum_PARSEFLAGS.PARSE_EXPRESSION,
                                        10,
                                        out objectExpression,
                                        out error,
                                        out errorIndex) == VSConstants.S_OK)
                                    {
                                        IDebugProperty2 property = null;
                                        // Synchronous evaluation with a 500 ms timeout; the
                                        // property query below allows 250 ms.
                                        if (objectExpression.EvaluateSync(
                                                Helpers.EvalFlags,
                                                500,
                                                null,
                                                out property) == VSConstants.S_OK)
                                        {
                                            var info = new DEBUG_PROPERTY_INFO[1];
                                            if (property.GetPropertyInfo(
                                                    enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE
                                                    | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE,
                                                    10,
                                                    250,
                                                    null,
                                                    0,
                                                    info) == VSConstants.S_OK
                                                && info[0].bstrType != null
                                                && info[0].bstrType != ""
                                                && info[0].bstrValue != null
                                                && info[0].bstrValue != Protection.Decode("Z25lZQ..")
                                                && info[0].bstrValue != Protection.Decode("R 2htYWJnYA.."))
                                            {
                                                // The rule result fills value and fullValue; a rule
                                                // that matches but yields empty text gets fixed text
                                                // in EvaluateWithRule.
                                                EvaluateWithRule(theObject, identifierSuffix, info, ref value, ref fullValue);
                                            }
                                        }
                                    }
                                }
                            }
                            // No rule value means no result entry at all, so this expression's
                            // lines are not re-tagged in this batch.
                            if (value == null)
                            {
                                continue;
                            }
                        }

                        string type = "";
                        long typeFlags = 0;
                        if (value == null)
                        {
                            IDebugExpression2 parsed;
                            // A parse failure is logged and skipped, leaving any value from an
                            // earlier batch in place.
                            if (evaluation.Context.ParseText(
                                textToParse,
                                enum_PARSEFLAGS.PARSE_EXPRESSION,
                                10,
                                out parsed,
                                out error,
                                out errorIndex)
                                != VSConstants.S_OK)
                            {
                                Logger.Write(string.Format(Protection.Decode("P1piZV 5d GW1o GWlaa 2xeG V 5xa Wteb Gx i aGcZdCl2Jw.."), textToParse));
                                continue;
                            }

                            // The lineNumber argument is 0 here.
                            value = EvaluateToString(expression, parsed, 0, ref type, ref fullValue, ref typeFlags);
                        }

                        // Unchanged formatted values produce no result, so their lines are not
                        // re-tagged and lastUpdated still marks the last real change.
                        if (fullValue != identifier.formattedValue)
                        {
                            evaluation.Results[expression] = new WatchValue(value, fullValue, type);
                            Logger.Write(string.Format(
                                Protection.Decode("R1 5w GW9aZ W5eG V9oaxl0KXYZIX Qqd i U ZdCt2I jM ZdCx2GWhnGXQtdhl lY mdebBkhdC52ZmwiJwM."),
                                expression, type, typeFlags.ToString(Protection.Decode("cQ..")), value, identifier.lineNumbers.Count, stopwatch.ElapsedMilliseconds));
                        }
                        else
                        {
                            Logger.Write(string.Format(
                                Protection.Decode("TFpmXhlvW mVuXhlfaGsZdCl2Mxl0 KnYZ aGc ZdCt 2GW V i Z15 sG SF0LHZmbCInAw.."),
                                expression, value, identifier.lineNumbers.Count, stopwatch.ElapsedMilliseconds));
                        }
                    }
                }
            }

            // A pass that did not run out of time always flushes, even with no results, which ends
            // the first pass. A pass that timed out flushes only after the first pass, only with
            // results, and only when everything is submitted or 500 ms have passed since the last
            // flush.
            if (!timedOut
                || !evaluation.FirstPass && evaluation.Results.Count > 0
                   && (evaluation.Submitted.Count == expressions.Count
                       || evaluation.LastFlush.AddMilliseconds(500) < DateTime.Now))
            {
                evaluation.FirstPass = false;
                evaluation.LastFlush = DateTime.Now;

                // The list gets the raw batch results before they are cleared below.
                ListManager.Instance.UpdateValues(evaluation.Results);
                foreach (var kvp in evaluation.Results)
                {
                    var expression = kvp.Key;
                    // RemoveAllTags cancels the batch before clearing the map, so every key in
                    // Results still exists here.
                    var identifier = expressions[expression];
                    // Copying the result, time-stamping it for GetSettleTimeLeft and collecting its
                    // lines must happen together. Only lines gathered here are re-tagged below.
                    identifier.value = kvp.Value.value;
                    identifier.formattedValue = kvp.Value.formattedValue;
                    identifier.type = kvp.Value.type;
                    identifier.lastUpdated = DateTime.Now; // last time the value was updated
                    evaluation.DirtyLines.UnionWith(identifier.lineNumbers);
                }
                evaluation.Results.Clear();

                EventHandler<SnapshotSpanEventArgs> tagsChanged = TagsChanged;
                // Notify the editor, and thereby the user, that the tags have changed.
                if (tagsChanged != null && evaluation.DirtyLines.Count > 0)
                {
                    foreach (int lineNumber in evaluation.DirtyLines)
                    {
                        // Each dirty line is looked up in the current snapshot, and the span runs
                        // from line start to line end without the line break.
                        var snapshot = textBuffer.CurrentSnapshot;
                        var line = snapshot.GetLineFromLineNumber(lineNumber);
                        int start = line.Start.Position, lineEnd = line.End.Position;
                        var lineSpan = new SnapshotSpan(snapshot, start, lineEnd - start);
                        Logger.Write(string.Format(Protection.Decode("P2JrYmd gGU1aYGw8 YVpn YF5dGV 9oaxllYmdeGXQpdicD"), lineNumber));
                        tagsChanged(this, new SnapshotSpanEventArgs(lineSpan));
                    }
                    // Lines are cleared only after being reported; with no subscriber they stay in
                    // the set until the batch ends.
                    evaluation.DirtyLines.Clear();
                }
            }
        }

        /// <summary>
        /// Passes the object's type from the property info, the accessor and the batch's context to
        /// the rule lookup; value and fullValue are written only through the refs.
        /// </summary>
        private Helpers.RuleResult EvaluateWithRule(
            string objectExpression,
            string accessor,
            DEBUG_PROPERTY_INFO[] info,
            ref string value,
            ref string fullValue
        )
        {
            var result = Helpers.ApplyRule(
                objectExpression,
                info[0].bstrType,
                accessor,
                evaluation.Context,
                ref value,
                true,
                ref fullValue);

            // Empty means "no value" to GetTags. So a rule that matched but produced
            // nothing gets fixed text instead, and the value still appears.
            if (result == Helpers.RuleResult.RuleFound)
            {
                if (value == "") value = Protection.Decode("Gxs.");
                if (fullValue == "") fullValue = Protection.Decode("Gxs.");
            }

            return result;
        }
        #endregion

        #region Tagger
        /// <summary>
        /// Clears every collected expression and value, raises one whole-buffer change so the
        /// editor asks again, and empties the list; firstLine and lastLine are kept for the next
        /// stop.
        /// </summary>
        public void RemoveAllTags()
        {
            if (IxreLixPackage.exception_encountered)
                return;

            try
            {
                Logger.Write(Protection.Decode("S15maG9eOmVlTVp g b CcnJw.."));

                CancelEvaluation(); // terminate evaluation before clearing dict

                bool hadTags = expressions.Count > 0;
                // With currentLine at -1, GetTags yields nothing until the next stop sets it.
                currentLine = -1;
                expressions.Clear();
                // Nulling these forces the locals rebuild in OnExpressionsDirty. The cleared
                // expressions force its rescan.
                knownLocals = null;
                firstLineOfIdentifier = null;

                // With no expressions there were no tags on screen, so no change event is needed.
                if (hadTags)
                {
                    EventHandler<SnapshotSpanEventArgs> tagsChanged = TagsChanged;
                    if (tagsChanged != null)
                    {
                        // Raise a single tags changed event over the whole extent of the
                        // buffer.
                        SnapshotSpan span = new SnapshotSpan(
                            textBuffer.CurrentSnapshot,
                            0,
                            textBuffer.CurrentSnapshot.Length);

                        TagsChanged(this, new SnapshotSpanEventArgs(span));
                    }
                }
                // The list is emptied whether or not the view had tags.
                ListManager.Instance.RemoveAll();

                // Stopping here matters when RemoveAllTags is called directly; from the timer tick
                // the timer is already stopped.
                StopUpdateTimer();
                Logger.Write(Protection.Decode("S15maG9 eOmV lTVpgbBl fYmd i bGFeXSc."));
            }
            catch (Exception ex)
            {
                IxreLixPackage.ShowExceptionMsg(ex);
            }
        }

        /// <summary>
        /// Removes all tags and forces the code to be lexed again.
        /// </summary>
        public void HardReset()
        {
            RemoveAllTags();
            // The flag is set after the clear, so the next OnExpressionsDirty builds a new lexer.
            codeChanged = true;
        }

        /// <summary>
        /// An iterator, so nothing runs until the editor enumerates it; tags come only from values
        /// EvaluatePending has already stored.
        /// </summary>
        IEnumerable<ITagSpan<ValueTag>> ITagger<ValueTag>.GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (currentLine == -1
                || firstLine == -1
                || IxreLixPackage.exception_encountered)
                yield break;

            Logger.Write(Protection.Decode("QF5tTVpg bCc nJw.."));

            // A fresh accumulator per call; its state carries across the spans in the order the
            // editor passes them.
            ExpressionAccumulator parser = new ExpressionAccumulator();

            foreach (SnapshotSpan span in spans)
            {
                string lineText = null;
                // Only the line containing the span's start is tokenized.
                ITextSnapshotLine snapshotLine = span.Start.GetContainingLine();
                int lineNumber = snapshotLine.LineNumber;

                Logger.Write(string.Format(
                    Protection.Decode("QF5tTVpgb CUZ ZWJnXhl0KXYnAw.."),
                    lineNumber));

                // Lines outside [firstLine, lastLine) get no tags, matching the range the scan
                // collected.
                if (lineNumber < firstLine || lineNumber >= lastLine)
                    continue;

                var tokens = new LineTokenizer(
                    snapshotLine,
                    textClassifier,
                    textBuffer.ContentType.ToString());

                for (int index = 0; index < tokens.Count; index++)
                {
                    TagSpan<ValueTag> tagSpan = null;
                    bool failed = false;
                    try
                    {
                        SnapshotPoint rhsPosition, endPosition;
                        string token, className, nextToken, nextClassName;
                        tokens.GetToken(index, out rhsPosition, out endPosition, out token, out className, out nextToken, out nextClassName);

                        int backtrack = 0;
                        int overhang = 0;
                        // The same parse as the scan, so the expression string can be looked up in
                        // expressions.
                        string expression = ParseExpression(parser, lineNumber, token, className, nextToken, nextClassName, out backtrack, out overhang);

                        if (expression != "")
                        {
                            if (backtrack != 0)
                            {
                                index -= backtrack;
                                tokens.GetToken(index, out rhsPosition, out endPosition, out token, out className, out nextToken, out nextClassName);
                            }
                            if (overhang != 0)
                            {
                                // Overhang trims the end of the tagged span back over characters
                                // the parser read past the expression.
                                endPosition = endPosition.Subtract(overhang);
                            }

                            int padding = 0;
                            WatchItem entry;
                            // The existing-comment case counts padding only for entries with a
                            // value; an entry with an empty value falls through to the prefix
                            // fallback.
                            if (expressions.TryGetValue(expression, out entry)
                                && entry.value != "")
                            {
                                if (lineText == null)
                                {
                                    lineText = snapshotLine.GetText();
                                }

                                // Count the spaces up to the next token.
                                if (index < tokens.Count - 1)
                                {
                                    var nextStart = tokens.GetTokenStart(index + 1);
                                    // Counts spaces from the end of the expression to the next
                                    // token and stops at the first other character; for "x  = 1",
                                    // padding is 2.
                                    for (int position = (int)endPosition; position < (int)nextStart; position++)
                                    {
                                        if (lineText[position - (int)snapshotLine.Start] != ' ')
                                        {
                                            break;
                                        }
                                        padding++;
                                    }
                                }
                            }
                            else if (entry != null
                                && expression.EndsWith(Protection.Decode("I SI."))
                                && expressions.TryGetValue(entry.prefix, out entry)
                                && entry.value != "")
                            {
                                // For an expression of length 7 and an ending of length L, the
                                // start moves back by 7 - L characters and the end is placed after
                                // the prefix, so the tag sits on the prefix.
                                rhsPosition = rhsPosition.Subtract(
                                    expression.Length - Protection.Decode("ISI.").Length);
                                endPosition = rhsPosition.Add(entry.prefix.Length);
                                expression = entry.prefix;
                            }

                            // A tag is made only for a non-empty value whose expression overlaps
                            // the requested span.
                            if (entry != null
                                && entry.value != ""
                                && (int)endPosition > (int)span.Start
                                && (int)rhsPosition < (int)span.End)
                            {
                                string value = entry.value;

                                value = GetDisplayText(value, entry.type);

                                // The tag has zero width at the end of the expression; the
                                // edge-inclusive tracking span covers the expression itself and is
                                // what SendAnnotatedText reads back.
                                SnapshotSpan tagPosition = new SnapshotSpan(endPosition, 0);
                                var trackingSpan = snapshotLine.Snapshot.CreateTrackingSpan(
                                    new SnapshotSpan(rhsPosition, endPosition),
                                    SpanTrackingMode.EdgeInclusive);
                                tagSpan = new TagSpan<ValueTag>(
                                    tagPosition,
                                    new ValueTag(
                                        new ValueTagPayload(
                                            expression,
                                            value,
                                            entry.formattedValue,
                                            entry.type,
                                            padding,
                                            trackingSpan)));

                                // The flag copied here changes the first-line test in
                                // EvaluatePending from "at or before" to "before".
                                entry.evaluateOnFirstLine = entry.firstLineMatched;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        IxreLixPackage.ShowExceptionMsg(ex);
                        failed = true;
                    }

                    // C# allows no yield return inside a try with a catch, so the tag and the
                    // failure are carried out through locals; after a failure, tags already
                    // yielded stay and the rest of the call yields none.
                    if (failed)
                        yield break;

                    if (tagSpan != null)
                        yield return tagSpan;
                }
            }

            Logger.Write(Protection.Decode("Q F5 tTVpg bBlfYmdibGFeXSc."));
        }

        #region ToString expression values
        /// <summary>
        /// Returns the short display value and fills type, fullValue and typeFlags; a failed
        /// evaluation or property query returns "" before any of the trimming runs.
        /// </summary>
        private string EvaluateToString(string identifier,
            IDebugExpression2 expression,
            int lineNumber,
            ref string type,
            ref string fullValue,
            ref long typeFlags)
        {
            // Reset first, so every early return leaves fullValue empty.
            fullValue = "";
            string value = "";
            bool ruleApplied = false;

            try
            {
                IDebugProperty2 property = null;
                if (expression.EvaluateSync(
                    Helpers.EvalFlags,
                    500,
                    null,
                    out property
                    ) != VSConstants.S_OK)
                {
                    return "";
                }

                var info = new DEBUG_PROPERTY_INFO[1];
                // Radix 10, 250 ms timeout; the auto-expand field is requested along with the
                // name, type, value and attributes.
                if (property.GetPropertyInfo(
                        enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME
                        | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE
                        | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE
                        | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB
                        | enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND,
                        10,
                        250,
                        null,
                        0,
                        info
                    ) != VSConstants.S_OK)
                {
                    return "";
                }
                // Recorded before the usability checks, so even an excluded type reports its
                // attribute bits to the log.
                typeFlags = (long)info[0].dwAttrib;

                // A value is usable only with a non-empty type name and none of the ExcludeTypes
                // attribute bits set.
                bool usable =
                    info[0].bstrType != null
                    && info[0].bstrType.Length > 0
                    && (info[0].dwAttrib & ExcludeTypes) == 0;
                if (usable)
                {
                    type = Helpers.CleanType(info[0].bstrType);
                    // Only for types with a suffix: when the value, with a fixed text removed,
                    // matches the pattern, both value and fullValue become a fixed text and raw
                    // processing stops.
                    if (Helpers.HasTypeSuffix(info)
                        && new Regex(Protection.Decode("Vylx KSR VWw..")).Match(info[0].bstrValue.Replace(Protection.Decode("WQ.."), "")).Success)
                    {
                        fullValue = value = Protection.Decode("Z 25 lZQ..");
                        usable = false;
                    }
                }
                // The rule is tried on the whole expression with an empty accessor; ruleApplied is
                // set exactly when a rule was found.
                if (usable && value != Protection.Decode("Z25lZQ..")
                    && info[0].bstrValue != Protection.Decode("Z25lZQ..")
                    && info[0].bstrValue != Protection.Decode("R2htYW JnYA.."))
                {
                    // When a rule produces the value, the raw-value path below is skipped.
                    // ruleApplied also keeps the struct-name and suffix rewrites below away from
                    // rule output.
                    usable = EvaluateWithRule(identifier, "", info, ref value, ref fullValue) == Helpers.RuleResult.RuleNotFound;
                    ruleApplied = !usable;
                }

                // A rule result is not overwritten below, because usable is false after a rule is
                // found.
                usable = usable && info[0].bstrValue != null && info[0].bstrValue.Length > 0;
                if (usable)
                {
                    var summary = valueSummaryRegex.Match(info[0].bstrValue);
                    // No summary match means the raw debugger value is shown. With a match, group
                    // 1 is used only when that group matched and the Settings.showRawPointers setting is on;
                    // otherwise value is left as it was.
                    if (!summary.Success)
                    {
                        fullValue = value = info[0].bstrValue;
                        type = Helpers.CleanType(info[0].bstrType);
                        Helpers.GetRawString(
                            property, info, ref value, ref fullValue);
                    }
                    else if (summary.Groups[1].Success && Settings.showRawPointers)
                    {
                        fullValue = info[0].bstrValue;
                        value = summary.Groups[1].Value.Trim();
                        type = Helpers.CleanType(info[0].bstrType);
                    }
                }
            }
            catch (Exception)
            {
            }

            #region Trim result
            // When the value, with a fixed text removed, equals the normalized type wrapped in
            // fixed text, the value is blanked.
            string noQuotesVal = value.Replace(Protection.Decode("GQ.."), ""),
                noQuotesTyp = typeSpacingRegex.Replace(type.Replace(Protection.Decode("GQ.."), ""), Protection.Decode("HSo."));
            if (noQuotesVal == Protection.Decode("dA..") + noQuotesTyp + Protection.Decode("dg.."))
            {
                value = "";
            }
            // If the value just repeats the member name of the expression,
            // drop it.
            int index = identifier.LastIndexOf('.');
            if (index > 0)
            {
                string object1 = identifier.Substring(0, index);
                string accessor = identifier.Substring(index + 1);
                if (value == accessor && type.EndsWith(object1))
                {
                    value = "";
                }
            }
            // These regex steps run in a fixed order, and the two guarded by ruleApplied never
            // touch rule output.
            value = memberPrefixRegex.Replace(value, "");
            if (!ruleApplied)
                value = structNameRegex.Replace(value, "");
            value = leadingZeroRegex.Replace(value, "");
            if (!ruleApplied)
                value = valueSuffixRegex.Replace(value, Protection.Decode("KXEdK g.."));

            // Regex.Escape makes the identifier match literally inside the built pattern; a match
            // anywhere blanks the value.
            var directPortionRegex = Protection.Decode("IVd1GiIhV FomczomUykmM lhWJDMzIjg.") + Regex.Escape(identifier) + Protection.Decode("V SE.");
            if (new Regex(directPortionRegex).Match(value).Success)
            {
                value = "";
            }

            // The escaped identifier is placed between fixed pattern parts, and every match is
            // replaced with fixed text.
            value = new Regex(Protection.Decode("Vw..") + Regex.Escape(identifier) + Protection.Decode("GThV I SFVXSQ iVSId"))
                .Replace(value, Protection.Decode("H So."));

            int index1 = value.IndexOf('"');
            int index2 = value.IndexOf('{');
            // Only when a '{' exists and no '"' comes before it; the count of 1 limits the
            // replacement to the first match.
            if (index2 >= 0)
                if (index1 == -1 || index1 > index2)
                    value = openBraceRegex.Replace(value, Protection.Decode("d B0qdg.."), 1);
            // Fixed character substitutions run last, after all regex steps.
            value = value.Replace(Protection.Decode("Ag.."), Protection.Decode("VW0."));

            value = value.Replace(Protection.Decode("Bg.."), "")
                .Replace(Protection.Decode("Aw.."), Protection.Decode("VWc."));
            #endregion

            return value;
        }

        /// <summary>
        /// Static, so it uses only its arguments and Settings; GetTags calls it on each value
        /// before building a tag.
        /// </summary>
        internal static string GetDisplayText(string value, string type)
        {
            value = Helpers.FormatValue(value, type, Settings.limitDecimals, Settings.limitDecimalsTo);
            Match numberMatch = Helpers.ValueRegex.Match(value);
            // Groups[1].Index is 0 when the group did not match, so above 0 means a suffix that
            // matched after the start.
            bool hasSuffix = numberMatch.Success && numberMatch.Groups.Count >= 2 && numberMatch.Groups[1].Index > 0;
            // Trailing zeros are trimmed only for a suffix-free number containing the separator of
            // numberFormat's culture. If trimming leaves the separator last, the fixed text is
            // appended back.
            if (numberMatch.Success && !hasSuffix
                && value.EndsWith(Protection.Decode("KQ.."))
                && value.IndexOf(numberFormat.NumberDecimalSeparator) != -1)
            {
                // For a value ending in "2.500" the zeros go, giving "2.5"; if trimming leaves the
                // separator last, the fixed text is appended back.
                value = value.TrimEnd('0');
                if (value.EndsWith(numberFormat.NumberDecimalSeparator))
                    value += Protection.Decode("KQ..");
            }
            // Anything within Settings.maxWidth is returned as formatted, with no abbreviation.
            if (value.Length <= Settings.maxWidth)
                return value;

            if (numberMatch.Success)
            {
                if (hasSuffix)
                {
                    int suffixStart = numberMatch.Groups[1].Index;
                    int suffixLength = value.Length - suffixStart;
                    // Keeps the suffix and shortens the number in front of it: with maxWidth 10
                    // and a 3-character suffix, the head is the first 10 - 3 - 2 = 5 characters,
                    // then the marker, then the suffix.
                    string head = value.Substring(0, Settings.maxWidth - suffixLength - 2);
                    string tail = value.Substring(suffixStart);
                    return head + Protection.Decode("Jycn") + tail;
                }
                // A number without a suffix keeps its first maxWidth characters, followed by the
                // marker.
                return value.Substring(0, Settings.maxWidth) + Protection.Decode("Jycn");
            }

            // Non-numbers that match are reduced to group 1 wrapped in fixed text before the width
            // is checked again.
            Match abbreviated = abbreviateRegex.Match(value);
            if (abbreviated.Success)
                value = Protection.Decode("dA..") + abbreviated.Groups[1].Value + Protection.Decode("d g..");
            if (value.Length <= Settings.maxWidth)
                return value;
            // Elides the middle: with maxWidth 20 and a 50-character value, the first 9
            // characters, the marker and the last 9 characters are kept, since 50 - 10 + 1 = 41.
            return value.Substring(0, Settings.maxWidth / 2 - 1) + Protection.Decode("Jycn") + value.Substring(value.Length - Settings.maxWidth / 2 + 1);
        }
        #endregion
        #endregion

        /// <summary>
        /// Stops and disposes the update timer, so no dim or remove tick arrives after disposal.
        /// </summary>
        public void Dispose()
        {
            StopUpdateTimer();
        }
    }
}
