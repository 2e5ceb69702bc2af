/*
 * Turns one editor line into classified tokens and extracts watchable expressions from them, then
 * evaluates format strings against a debugger expression context. LineTokenizer reads the
 * classifier spans of a line, adds the non-blank text between them, and maps each category onto a
 * few names. GetToken hands out each token together with its successor, which is the shape
 * ExpressionAccumulator.ProcessToken takes. That state machine joins tokens into an expression and
 * returns it when the run ends. FormatStringEvaluator fills placeholders by evaluating their
 * expressions, and caches each result under the placeholder text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.Adornments;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using System.Security.Cryptography;
using Microsoft.VisualStudio;
using System.Collections;
using System.Windows;
using System.Web;

namespace IxreLix
{
	/// <summary>
	/// Has no members.
	/// </summary>
	class InlineWatchCommon
	{
	}

    /// <summary>
    /// Builds expressions from a stream of classified tokens, one token at a time. A non-empty
    /// result means the current run has ended. The backtrack and overhang outputs tell the caller
    /// how much of what was read after the returned text still has to be scanned again.
    /// </summary>
    class ExpressionAccumulator
    {
        /// <summary>
        /// Says what the machine will accept next. The anything state has no case in Consume, so
        /// the next token always leaves the state unchanged, and that ends the run.
        /// </summary>
        enum State
        {
            identifier,
            op,
            greater,
            colon,
            close_bracket,
            close_paren,
            anything,
        }

        State state;
        /// <summary>
        /// On the first call ProcessToken consumes both the current token and its successor. Later
        /// calls consume only the successor, so no token is consumed twice.
        /// </summary>
        bool isFirstToken;
        /// <summary>
        /// Holds the pieces read so far. Some of these are fixed strings stored in place of the raw
        /// token.
        /// </summary>
        List<String> tokens;
        /// <summary>
        /// Counts the leading tokens that make a complete expression; Flush emits only these.
        /// Tokens added after this point become the backtrack count.
        /// </summary>
        int flushCount;
        /// <summary>
        /// Records how much longer the raw token at the last flush point was than the piece stored
        /// for it. A raw token of length 3 stored as a 2-character prefix gives 1.
        /// </summary>
        int overhangLength;
        enum TokenKind
        {
            identifier,
            number,
            op,
            unknown,
        }

        /// <summary>
        /// Maps a normalized classification onto a kind. Two different names both give op. Anything
        /// else gives unknown, including the empty classification that LineTokenizer gives to gap
        /// text.
        /// </summary>
        TokenKind Classify(string classification)
        {
            if (classification == Protection.Decode("Yl1eZ21 iX2Jeaw..")) return TokenKind.identifier;
            if (classification == Protection.Decode("Z25mW15r")) return TokenKind.number;
            if (classification == Protection.Decode("aGlea1ptaGs.")) return TokenKind.op;
            if (classification == Protection.Decode("aW5 nXG1uWm1iaGc.")) return TokenKind.op;
            return TokenKind.unknown;
        }

		public ExpressionAccumulator()
        {
            Reset();
        }

        /// <summary>
        /// Flush calls this too, so every run starts again in the identifier state with an empty
        /// list.
        /// </summary>
        public void Reset()
        {
            isFirstToken = true;

            tokens = new List<string>();
            flushCount = 0;
            overhangLength = 0;
            state = State.identifier;
        }

        private void AddToken(string token)
        {
            tokens.Add(token);
        }

        /// <summary>
        /// Must be called right after AddToken, because it compares the raw token with the last
        /// stored piece. It marks every token so far as part of the expression to emit.
        /// </summary>
        private void MarkFlushPoint(string token)
        {
            flushCount = tokens.Count;
            overhangLength = token.Length - tokens[tokens.Count - 1].Length;
        }

        /// <summary>
        /// Joins the first flushCount pieces, reports how many pieces came after them as backtrack,
        /// then resets. For example, four pieces with flushCount 3 return the first three joined,
        /// with backtrack 1.
        /// </summary>
        private string Flush(string token, out int backtrack, out int overhang)
        {
            // HACK Hack to avoid greedy evaluation across separators
            if (token == Protection.Decode("IQ..") && flushCount >= 3 && tokens.Count == flushCount
                && (tokens[flushCount - 2] == Protection.Decode("Jw..") || tokens[flushCount - 2] == Protection.Decode("J jc.")))
            {
                // This applies only when nothing was added after the flush point. Going from 3 to
                // 1 means only the first piece is returned and backtrack becomes 2.
                flushCount -= 2;
                overhangLength = 0;
            }
            // HACK Hack to avoid greedy evaluation of compound operators
            else if (token.StartsWith(Protection.Decode("I Q..")) && token != Protection.Decode("I SI.") && flushCount == 1)
            {
                // A lone flushable piece followed by a token with this prefix gives no expression
                // at all. Backtrack then equals the whole token count.
                flushCount = 0;
                overhangLength = 0;
            }
            else if (flushCount == 2 && tokens[1] == Protection.Decode("ISI."))
            {
                // When exactly two pieces are flushable and the second is this operator, nothing
                // is emitted.
                flushCount = 0;
                overhangLength = 0;
            }

            // If flushCount is 0, this returns an empty string.
            string c = String.Join("", tokens.ToArray(), 0, flushCount);

            // The out values are taken before Reset clears the fields they come from.
            backtrack = tokens.Count - flushCount;
            overhang = overhangLength;

            Reset();
            return c;
        }


        /// <summary>
        /// Lists ten specific strings that may appear inside a bracketed index, in addition to
        /// identifiers and numbers.
        /// </summary>
        static private bool IsIndexToken(string token)
        {
            return token == Protection.Decode("J A..") ||
                             token == Protection.Decode("J g..") ||
                             token == Protection.Decode("Iw..") ||
                             token == Protection.Decode("KA..") ||
                             token == Protection.Decode("Hg..") ||
                             token == Protection.Decode("JCQ.") ||
                             token == Protection.Decode("J iY.") ||
                             token == Protection.Decode("IyM.") ||
                             token == Protection.Decode("Jw..") ||
                             token == Protection.Decode("J jc.");
        }

        /// <summary>
        /// Takes the current token and the one after it. A null next classification means the line
        /// has ended, so whatever is pending is flushed.
        /// </summary>
        public string ProcessToken(string token, string classification, string nextToken, string nextClassification, out int backtrack, out int overhang)
        {
            if (isFirstToken)
            {
                // Its result is overwritten by the steps below, so this call only primes the
                // state.
                Consume(token, classification, out backtrack, out overhang);
                isFirstToken = false;
            }

            if (nextClassification == null)
            {
                return Flush("", out backtrack, out overhang); // Flush
            }

			// This case applies only when nothing is flushable yet. If the current token ends with
			// either of two separators and an identifier follows, the call returns empty without
			// consuming the next token.
			if (flushCount == 0 && state == State.identifier
				&& (token.EndsWith(Protection.Decode("Jw..")) || token.EndsWith(Protection.Decode("J jc."))) 
				&& nextClassification == Protection.Decode("Yl1eZ21iX 2Jeaw.."))
	            {
				            backtrack = 0;
				            overhang = 0;
				            return "";
	            }

            // The result is empty unless this token ended the run.
            return Consume(nextToken, nextClassification, out backtrack, out overhang);
        }

        /// <summary>
        /// Advances the machine by one token. A token that is not handled in the current state
        /// leaves the state unchanged, and the check at the end then flushes.
        /// </summary>
        private string Consume(string token, string classification, out int backtrack, out int overhang)
        {
            string result = "";

            backtrack = 0;
            overhang = 0;

            TokenKind newClassification = Classify(classification);
            State oldState = state;
            // Lets the close_bracket case keep its state while still accepting tokens, so staying
            // in that state does not end the run.
            bool no_save_unflushed = false;

            switch (state)
            {
                // An identifier here completes an expression, so it becomes a new flush point.
                case State.identifier:
                    if (newClassification == TokenKind.identifier)
                    {
                        AddToken(token);
                        MarkFlushPoint(token);
                        state = State.op;
                    }
                    break;

                // Tokens accepted here extend the expression without moving the flush point. If
                // the run ends before another flush point, they come back as backtrack.
                case State.op:
                    if (newClassification == TokenKind.op && token == Protection.Decode("Jg.."))
                    {
                        AddToken(token);
                        state = State.greater;
                    }
                    else if (newClassification == TokenKind.op && token == Protection.Decode("Mw.."))
                    {
                        AddToken(token);
                        state = State.colon;
                    }
                    else if (newClassification == TokenKind.op && (token == Protection.Decode("Jjc.") || token == Protection.Decode("MzM.") || token == Protection.Decode("Jw..")))
                    {
                        AddToken(token);
                        state = State.identifier; // As a special case, we let the identifier consume the '<'s - useful for templates with 'a.b<c', '[]s', etc.
                    }
                    else if (newClassification == TokenKind.op && token.StartsWith(Protection.Decode("ISI.")))
                    {
                        // Only the prefix is stored, but the flush point is measured against the
                        // raw token, so the extra characters go into overhang. The next consumed
                        // token always flushes.
                        AddToken((Protection.Decode("ISI.")));
                        MarkFlushPoint(token);
                        state = State.anything;
                    }
                    else if (newClassification == TokenKind.op && token == Protection.Decode("VA.."))
                    {
                        AddToken(token);
                        state = State.close_bracket;
                    }
                    else
                    {
                        // Release
                    }

                    break;

                // Only one following operator completes this two-token form. Anything else
                // flushes.
                case State.greater:
                    if (newClassification == TokenKind.op && token == Protection.Decode("Nw.."))
                    {
                        AddToken(token);
                        state = State.identifier;
                    }
                    else
                    {
                        // Release
                    }
                    break;

                case State.colon:
                    if (newClassification == TokenKind.op && token == Protection.Decode("Mw.."))
                    {
                        // A fixed string is stored in place of the raw token.
                        AddToken(Protection.Decode("M w.."));
                        state = State.identifier;
                    }
                    break;

                // Index contents pile up while the state stays the same. A token with the closing
                // prefix stores only that prefix and marks a flush point. Depending on the full
                // raw token, it then either appends a separator and expects an identifier, or
                // expects an operator.
                case State.close_bracket:
                    if (newClassification == TokenKind.identifier || newClassification == TokenKind.number || IsIndexToken(token))
                    {
                        AddToken(token);
                        no_save_unflushed = true;
                    }
                    else if (newClassification == TokenKind.op && token.StartsWith(Protection.Decode("Vg..")))
                    {
                        AddToken(Protection.Decode("Vg.."));
                        MarkFlushPoint(token);
                        if (token == Protection.Decode("Vic."))
                        {
                            AddToken(Protection.Decode("J w.."));
                            state = State.identifier;
                        }
                        else if (token == Protection.Decode("ViY3"))
                        {
                            AddToken(Protection.Decode("Jjc."));
                            state = State.identifier;
                        }
                        else state = State.op;
                    }
                    break;
            }

            // An unchanged state means the token was not accepted, so the run ends here.
            if (state == oldState && !no_save_unflushed) result = Flush(token, out backtrack, out overhang);

            return result;
        }

    }

    /// <summary>
    /// Holds one token's text, its normalized classification, and its span in the snapshot.
    /// </summary>
    class ClassifiedToken
    {
        public ClassifiedToken()
        {
        }
        public string text;
        public string classification;
        public SnapshotPoint start;
        public SnapshotPoint end;
    }

    /// <summary>
    /// The token list is built once in the constructor. Count is fixed to its length.
    /// </summary>
    class LineTokenizer
    {
        List<ClassifiedToken> tokens = new List<ClassifiedToken>();
        public int Count;

		public LineTokenizer(ITextSnapshotLine line, IClassifier classifier, string contentType)
        {
            string s = line.Extent.GetText();
            SnapshotSpan spanToAnalyze = line.Extent;
            IList<ClassificationSpan> lst = classifier.GetClassificationSpans(spanToAnalyze);
            for (int i = 0; i < lst.Count; ++i)
            {
                ClassifiedToken t1 = new ClassifiedToken();
                ClassificationSpan cs = lst[i];
                t1.text = cs.Span.GetText();
                t1.classification = NormalizeClassification(cs.ClassificationType.Classification);
                t1.start = cs.Span.Start;
                t1.end = cs.Span.End;

                // Hack to override wrong classification for certain keywords
                if (contentType == Protection.Decode("O1psYlw."))
                    if (t1.text == Protection.Decode("Rl4.") || t1.text == Protection.Decode("RnI.")) t1.classification = Protection.Decode("Yl1eZ21i X2J eaw..");

                tokens.Add(t1);

                // Look between the classification spans and fill in any gaps we consider relevant
				int startgap = spanToAnalyze.Start.Position;
                // The gap runs up to the next span, or to the end of the line for the last span.
                int endgap = i == lst.Count - 1 ? (s.Length + startgap) : lst[i + 1].Span.Start.Position;
                int curgap = t1.end.Position;
                if (endgap != curgap)
                    if (endgap != curgap + 1 || s[curgap - startgap] != ' ')
                    {
                        string txt = s.Substring(curgap - startgap, endgap - curgap);
                        string trim = txt.TrimStart();
                        int prespc = txt.Length - trim.Length;
                        txt = trim;
                        trim = txt.TrimEnd();
                        int postspc = txt.Length - trim.Length;
                        txt = trim;
                        if (txt != "")
                        {
                            ClassifiedToken t2 = new ClassifiedToken();
                            t2.text = txt;
                            t2.start = t1.end.Add(prespc);
                            t2.end = t2.start.Add(txt.Length);
                            // Gap text that matches certain operators is classified as op. Any
                            // other gap text gets an empty classification, which Classify maps to
                            // unknown.
                            if (txt == Protection.Decode("Jw..") || txt == Protection.Decode("Jjc.") || txt == Protection.Decode("VA..") || txt == Protection.Decode("Vg..") || txt.StartsWith(Protection.Decode("ISI."))) t2.classification = Protection.Decode("aGlea 1ptaGs.");
                            else t2.classification = "";  // HACK! To ensure the in buffer state machine doesn't match the op
                            tokens.Add(t2);
                        }
                    }
            }

            Count = tokens.Count;
        }

        static private Regex identifierClassRegex = new Regex(Protection.Decode("GW JdX m dtYl 9iXmsZdR lc a WleZ 25mXmtabWhrGXUZXGlpYG VoW1 p lb1pr YlpbZV4ZdR lcaW llaFx aZ W9aa2Ja W2VeGXUZXGlp aVprW mZe bV 5rGXUZX GlpZ l5m W 15rX2JeZV0Zd RlcaWlsbVp tYlxmXmZbXmtfYl5lXRl1GVxpaWlraGlea21yGQ.."));

        /// <summary>
        /// Lowercases the name and puts decoded strings before and after it, so the regex and
        /// substring tests see its ends. The identifier test runs first, then the operator test,
        /// then the number test. A name that matches none of them is returned lowercased.
        /// </summary>
        private string NormalizeClassification(string classification)
        {
            classification = classification.ToLower();
            string nameToMatch = Protection.Decode("GQ..") + classification + Protection.Decode("G Q..");

            if (identifierClassRegex.Match(nameToMatch).Success) return Protection.Decode("Yl1eZ21i X 2Jeaw..");

            if (nameToMatch.Contains(Protection.Decode("GWh pXm tabWh rGQ.."))) return Protection.Decode("aGle a 1ptaGs.");

            if (nameToMatch.Contains(Protection.Decode("GW duZlteaxk."))) return Protection.Decode("Z25m W15r");

            return classification;
        }

        /// <summary>
        /// The index must be between 0 and Count - 1. For the last token the next values are null,
        /// which ProcessToken reads as the end of the line.
        /// </summary>
        public void GetToken(int i, out SnapshotPoint start, out SnapshotPoint end, out string token, out string className, out string nextToken, out string nextClassName)
        {
            ClassifiedToken t = tokens[i];
            token = t.text;
            className = t.classification;
            start = t.start;
            end = t.end;

            if (i == Count - 1)
            {
                nextToken = null;
                nextClassName = null;
                return;
            }

            ClassifiedToken n = tokens[i + 1];
            nextToken = n.text;
            nextClassName = n.classification;
        }

        public SnapshotPoint GetTokenStart(int i)
        {
            return tokens[i].start;
        }
    }

    /// <summary>
    /// Replaces placeholders in a format string with debugger-evaluated values. Results are cached
    /// per instance, keyed by the raw placeholder expression, and nothing in this class removes
    /// cache entries.
    /// </summary>
    class FormatStringEvaluator
    {
        static Regex placeholderRegex = new Regex(Protection.Decode("ITg1G lVVIlV0IVRXdHZ WJCIh ODU aV VUiVXY."));
        static Regex identifierRegex = new Regex(Protection.Decode("IT g 1GiV1VSd1Jjd1 M zN1G yJVWyFU WiZzWFZ UWiZzKSYyWFYjIlVbITgaMzMi"), RegexOptions.IgnoreCase);
        static Regex decimalsRegex = new Regex(Protection.Decode("JVVs I1U nIVQpJj JWJCJfHQ.."), RegexOptions.IgnoreCase);
        static Regex maxLengthRegex = new Regex(Protection.Decode("JVVsIyFUKSY yV iQicR0."), RegexOptions.IgnoreCase);
        static Regex inStringRegex = new Regex(Protection.Decode("JVV sIyFUKSYyViQiHQ.."), RegexOptions.IgnoreCase);
        static Regex conditionalRegex = new Regex(Protection.Decode("V1VsIyFUV zhWJDgi VWwjVThVbCMbI V RXG1 Yj OCIbVWwjM1VsIxshVFcbViM4IhtVbCMd"));
        static Regex stripRegex = new Regex(Protection.Decode("VylxVCkmMlomX1 lWdDEldlVs JA.."));
        static Regex pointerRegex = new Regex(Protection.Decode("VVsp cSE4My l0 LXZZOCI kIVRaJl8 pJjJWJCI."));
        string currentFormat;
        string currentObjectExpression;
        Dictionary<string, string> cache = new Dictionary<string, string>();

		public FormatStringEvaluator()
        {
        }
		/// <summary>
		/// Finds all placeholders, evaluates each one, cleans the value, and replaces every
		/// occurrence of that placeholder. The pass repeats until it changes nothing, and then the
		/// brace substitutes are turned back.
		/// </summary>
		public string Format(string objectExpression, string format, IDebugExpressionContext2 expressionContext)
        {
            currentObjectExpression = objectExpression;
            currentFormat = format;

            string s = currentFormat.Replace(Protection.Decode("V Wc."), Protection.Decode("Aw.."));

            string s2;
			do
            {
                s2 = s;
                MatchCollection mc = placeholderRegex.Matches(s);
                foreach (Match m in mc)
                {
                    string expression = m.Groups[1].Value;

                    string value = Evaluate(expressionContext, expression);
                    // Parts of the debugger's text that match stripRegex are removed before any
                    // other cleanup.
                    value = stripRegex.Replace(value, "");
                    // Pointer text is rewritten unless the expression has a maximum-length suffix.
                    if (!maxLengthRegex.Match(expression).Success) value = pointerRegex.Replace(value, Protection.Decode("KXEdKg.."));

                    // The length check of at least 2 keeps a single quote character from being
                    // taken as both the opening and the closing quote.
                    if (value.Length >= 2 && value.StartsWith(Protection.Decode("Gw..")) && value.EndsWith(Protection.Decode("Gw.."))) value = value.Substring(1, value.Length - 2).Replace(Protection.Decode("VRs."), Protection.Decode("Gw..")).Replace(Protection.Decode("VVU."), Protection.Decode("V Q..")); // Remove quotes and unescape
                    value = value.Replace(Protection.Decode("dA.."), Protection.Decode("VXQ.")).Replace(Protection.Decode("dg.."), Protection.Decode("VXY."));    // Protect braces from being interpreted

                    // The expression is escaped, so characters in it that regex treats as special
                    // match literally.
                    Regex rex = new Regex(Protection.Decode("I Tg1G lVVIlV0") + Regex.Escape(expression) + Protection.Decode("I T g1 GlVVIlV2"));
                    // In Regex.Replace a '$' in the replacement starts a group reference, which is
                    // why the value is rewritten first.
                    s = rex.Replace(s, value.Replace(Protection.Decode("HQ.."), Protection.Decode("H R0."))); // Protect '$' as well
                }
            } while (s != s2);

            return s.Replace(Protection.Decode("VXQ."), Protection.Decode("dA..")).Replace(Protection.Decode("VXY."), Protection.Decode("dg.."));
        }

		/// <summary>
		/// Uses the cached value when there is one. Otherwise the expression is evaluated, and a
		/// fixed default is kept if evaluation fails. That default is cached too, so a failing
		/// expression is not sent to the debugger again.
		/// </summary>
		private string Evaluate(IDebugExpressionContext2 expressionContext, string expression)
        {
            string value;
            string cacheKey = expression;
            if (!cache.TryGetValue(cacheKey, out value))
            {
                value = Protection.Decode("ODg4");  // Default value

                expression = expression.Trim();

                bool limitDecimals = Settings.limitDecimals;
                int limitDecimalsTo = Settings.limitDecimalsTo;
                // Suffixes are stripped in this order: decimals, maximum length, conditional, then
                // position. Each strip removes the match length from the end, so each suffix is
                // assumed to be the last part of what remains.
                Match match = decimalsRegex.Match(expression);
                if (match.Success)
                {
                    limitDecimals = true;
                    // An explicit decimals suffix overrides Settings for this expression only.
                    limitDecimalsTo = Int32.Parse(match.Groups[1].Value);
                    expression = expression.Substring(0, expression.Length - (match.Length));
                }

                int max = -1;
                match = maxLengthRegex.Match(expression);
                if (match.Success)
                {
                    max = Int32.Parse(match.Groups[1].Value);
                    // The suffix is removed and a fixed string is appended, so the expression that
                    // gets evaluated differs from the one that was written.
                    expression = expression.Substring(0, expression.Length - (match.Length)) + Protection.Decode("JXE.");
                }

                string valueTrue = null;
                string valueFalse = null;
                match = conditionalRegex.Match(expression);
                if (match.Success)
                {
                    // The condition in group 1 is wrapped into a new expression. The two texts to
                    // show are kept for the mapping near the end.
                    expression = Protection.Decode("ISE.") + match.Groups[1].Value + Protection.Decode("Ih k 4G So ZMxkpIiVd");
                    valueTrue = match.Groups[2].Value;
                    valueFalse = match.Groups[3].Value;
                }

                bool isInString = false;
                int inStringPos = 0;
                match = inStringRegex.Match(expression);
                if (match.Success)
                {
                    isInString = true;
                    inStringPos = Int32.Parse(match.Groups[1].Value);
                    expression = expression.Substring(0, expression.Length - (match.Length));
                }

                bool hasThis = false;

                // One special name is replaced by the wrapped object expression and sets hasThis.
                // Several other specific names map to fixed replacements. Any other identifier is
                // prefixed with currentObjectExpression and a separator, so bare member names are
                // evaluated against the object.
                string newExpr = identifierRegex.Replace(expression,
                    match1 =>
                    {
                        string name = match1.Groups[1].Value;
                        if (name == Protection.Decode("WA..")) hasThis = true;
                        return name == Protection.Decode("WA..") ? Protection.Decode("I Q..") + currentObjectExpression + Protection.Decode("Ig..") : name == Protection.Decode("Z 25lZ Wltaw..") ? Protection.Decode("Z25 lZWltaw..") : name == Protection.Decode("Z25l ZQ..") ? Protection.Decode("Z25lZQ..") : name == Protection.Decode("R2htYWJ nYA..") ? Protection.Decode("R2htYWJnYA..") : name == Protection.Decode("b2hiXQ..") ? Protection.Decode("b2 hi XQ..") : name == Protection.Decode("W2hoZQ..") ? Protection.Decode("W2h o ZQ..") : name == Protection.Decode("Ymdt") ? Protection.Decode("Ymdt") : name == Protection.Decode("bGFoa20.") ? Protection.Decode("bGFoa20.") : name == Protection.Decode("X GFaaw..") ? Protection.Decode("XG Faaw..") : currentObjectExpression + Protection.Decode("Jw..") + name;
                    }
                    );

                Microsoft.VisualStudio.Debugger.Interop.IDebugProperty2 prop = null;
                Microsoft.VisualStudio.Debugger.Interop.DEBUG_PROPERTY_INFO[] propInfo = null;
                // Only a successful evaluation changes value from the default, and only
                // propInfo[0] is read.
                if (Helpers.Evaluate(expressionContext, newExpr, ref prop, ref propInfo))
                {
                    string language = null;
                    bool hasValue = false;
                    Helpers.RuleResult ruleResult = Helpers.RuleResult.RuleNotFound;
                    // If hasThis is set, no rule is looked up and ruleResult stays RuleNotFound,
                    // so the debugger's own value is used.
                    if (!hasThis) ruleResult = Helpers.ApplyRule(newExpr, propInfo[0].bstrType, "", expressionContext, ref value, false, ref language);

                    // For any rule result other than these two, value keeps what ApplyRule wrote
                    // through its ref argument.
                    if (ruleResult == Helpers.RuleResult.BlankRuleFound)
                    {
                        value = "";
                    }
                    else if (ruleResult == Helpers.RuleResult.RuleNotFound)
                    {
                        value = propInfo[0].bstrValue;
                        hasValue = Helpers.GetRawString(prop, propInfo, ref value, ref language);

                        value = Helpers.FormatValue(value, propInfo[0].bstrType, limitDecimals, limitDecimalsTo);

                        // A max of -1 means no maximum-length suffix was found, so no limit is
                        // applied.
                        if (max > 0) value = Helpers.LimitFraction(value, max);
                    }
                    // Truncates to inStringPos characters. When hasValue is set, one more
                    // character is kept and a fixed string is appended. With a position of 3 and a
                    // 10-character value, that gives 4 characters plus the string, or 3 characters
                    // without it. Shorter values are left unchanged.
                    if (isInString)
                    {
                        if (hasValue) value = value.Length <= (inStringPos + 1) ? value : value.Substring(0, inStringPos + 1) + Protection.Decode("Gw..");
                        else value = value.Length <= (inStringPos) ? value : value.Substring(0, inStringPos);
                    }
                }

                // Conditionals apply only when evaluation succeeded. Two specific results map to
                // the false and true texts, and any other value passes through.
                if (valueTrue != null)
                {
                    if (value != Protection.Decode("ODg4"))
                        if (value == Protection.Decode("K g..") || value == Protection.Decode("KQ.."))
                            value = value == Protection.Decode("K Q..") ? valueFalse : valueTrue;
                }

                if (!cache.ContainsKey(cacheKey)) cache.Add(cacheKey, value);
            }

            return value;
        }
    }

    /// <summary>
    /// Holds display state for one watch. The constructor sets only prefix, to regex group 1 when
    /// the expression matches and to empty otherwise. The other fields keep their defaults, so
    /// lineNumbers starts as null.
    /// </summary>
    class WatchItem
    {
        static Regex prefixRegex = new Regex(Protection.Decode("IS ckOC JVWw.."));

        public string prefix;
        public DateTime lastUpdated;
        public string value = "";
        public string formattedValue = "";

        public HashSet<int> lineNumbers;
        public int lineNumber;
        public string type = "";
        public bool firstLineMatched;
        public bool evaluateOnFirstLine;

        public WatchItem(string expression)
        {
            Match match = prefixRegex.Match(expression);
            if (match.Success)
            {
                prefix = match.Groups[1].Value;
            }
            else prefix = "";
        }
    }

    /// <summary>
    /// Wraps a raw window handle so it can be passed to Windows Forms APIs that take an
    /// IWin32Window owner.
    /// </summary>
    class WindowHandleWrapper : IWin32Window
    {
        private IntPtr hwnd;

        public WindowHandleWrapper(IntPtr handle)
        {
            hwnd = handle;
        }

        public IntPtr Handle
        {
            get
            {
                return hwnd;
            }
        }
    }

    /// <summary>
    /// Implemented by parties that receive watch events. OnExpressionsDirty receives the break
    /// position, the expression context, and the local variables.
    /// </summary>
    interface IInlineWatchClient
    {
        bool WantsLocals();
        void OnExpressionsDirty(uint LineNumber, uint Column, IDebugExpressionContext2 expressionContext, LocalVariable[] localVariables);
        void OnExitBreakMode();
        void RemoveAllTags();

        void HardReset();
    }

}
