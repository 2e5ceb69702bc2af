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
	class InlineWatchCommon
	{
	}

    /// <summary>
    /// Collects classified tokens of one line into expression strings. A non-empty return means an
    /// expression has ended, and backtrack and overhang say how much of the consumed input was not
    /// part of it.
    /// </summary>
    class ExpressionAccumulator
    {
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
        bool isFirstToken;
        List<String> tokens;
        int flushCount;
        int overhangLength;
        enum TokenKind
        {
            identifier,
            number,
            op,
            unknown,
        }

        /// <summary>
        /// Classifications not listed map to unknown. No transition accepts unknown, so such a
        /// token ends the expression.
        /// </summary>
        TokenKind Classify(string classification)
        {
            if (classification == zzcez.zz1af4zz("Yl1eZ21 iX2Jeaw..")) return TokenKind.identifier;
            if (classification == zzcez.zz1af4zz("Z25mW15r")) return TokenKind.number;
            if (classification == zzcez.zz1af4zz("aGlea1ptaGs.")) return TokenKind.op;
            if (classification == zzcez.zz1af4zz("aW5 nXG1uWm1iaGc.")) return TokenKind.op;
            return TokenKind.unknown;
        }

		public ExpressionAccumulator()
        {
            Reset();
        }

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

        private void MarkFlushPoint(string token)
        {
            flushCount = tokens.Count;
            // The stored token can be a fixed prefix of the real token, so overhang is the number
            // of characters of the real token left out. A 3-char token stored as a 2-char prefix
            // gives overhang 1.
            overhangLength = token.Length - tokens[tokens.Count - 1].Length;
        }

        /// <summary>
        /// Emits the first flushCount tokens as the expression. Tokens added after the last flush
        /// point are reported as backtrack so the caller can feed them again. For example, 5 tokens
        /// with flushCount 3 give a 3-token expression and backtrack 2. The accumulator is always
        /// reset afterwards.
        /// </summary>
        private string Flush(string token, out int backtrack, out int overhang)
        {
            // HACK Hack to avoid greedy evaluation across separators
            if (token == zzcez.zz1af4zz("IQ..") && flushCount >= 3 && tokens.Count == flushCount
                && (tokens[flushCount - 2] == zzcez.zz1af4zz("Jw..") || tokens[flushCount - 2] == zzcez.zz1af4zz("J jc.")))
            {
                // Drops the last two flushed tokens, a separator and what follows it, so the
                // result stops before that separator. This needs at least 3 flushed tokens and
                // nothing pending beyond the flush point.
                flushCount -= 2;
                overhangLength = 0;
            }
            // HACK Hack to avoid greedy evaluation of compound operators
            else if (token.StartsWith(zzcez.zz1af4zz("I Q..")) && token != zzcez.zz1af4zz("I SI.") && flushCount == 1)
            {
                // flushCount 0 makes Flush return an empty string and report every accumulated
                // token as backtrack.
                flushCount = 0;
                overhangLength = 0;
            }
            else if (flushCount == 2 && tokens[1] == zzcez.zz1af4zz("ISI."))
            {
                flushCount = 0;
                overhangLength = 0;
            }

            string c = String.Join("", tokens.ToArray(), 0, flushCount);

            backtrack = tokens.Count - flushCount;
            overhang = overhangLength;

            Reset();
            return c;
        }


        static private bool IsIndexToken(string token)
        {
            return token == zzcez.zz1af4zz("J A..") ||
                             token == zzcez.zz1af4zz("J g..") ||
                             token == zzcez.zz1af4zz("Iw..") ||
                             token == zzcez.zz1af4zz("KA..") ||
                             token == zzcez.zz1af4zz("Hg..") ||
                             token == zzcez.zz1af4zz("JCQ.") ||
                             token == zzcez.zz1af4zz("J iY.") ||
                             token == zzcez.zz1af4zz("IyM.") ||
                             token == zzcez.zz1af4zz("Jw..") ||
                             token == zzcez.zz1af4zz("J jc.");
        }

        public string ProcessToken(string token, string classification, string nextToken, string nextClassification, out int backtrack, out int overhang)
        {
            // Later calls consume only nextToken, so the very first token has to be consumed here.
            // That way each token on the line passes through Consume exactly once.
            if (isFirstToken)
            {
                Consume(token, classification, out backtrack, out overhang);
                isFirstToken = false;
            }

            // A null next classification marks the last token of the line, so whatever has
            // accumulated is flushed.
            if (nextClassification == null)
            {
                return Flush("", out backtrack, out overhang); // Flush
            }

			// Nothing has been flushed yet, so this returns an empty result without consuming the
			// next token.
			if (flushCount == 0 && state == State.identifier
				&& (token.EndsWith(zzcez.zz1af4zz("Jw..")) || token.EndsWith(zzcez.zz1af4zz("J jc."))) 
				&& nextClassification == zzcez.zz1af4zz("Yl1eZ21iX 2Jeaw.."))
	            {
				            backtrack = 0;
				            overhang = 0;
				            return "";
	            }

            return Consume(nextToken, nextClassification, out backtrack, out overhang);
        }

        /// <summary>
        /// Drives the state machine with one token. A token that doesn't change the state ends the
        /// expression and triggers a flush, unless no_save_unflushed is set. State.anything has no
        /// case, so any token after it flushes.
        /// </summary>
        private string Consume(string token, string classification, out int backtrack, out int overhang)
        {
            string result = "";

            backtrack = 0;
            overhang = 0;

            TokenKind newClassification = Classify(classification);
            State oldState = state;
            // Set while inside an index, where tokens are added without changing state. Without it
            // the first index token would flush the expression.
            bool no_save_unflushed = false;

            switch (state)
            {
                case State.identifier:
                    if (newClassification == TokenKind.identifier)
                    {
                        AddToken(token);
                        MarkFlushPoint(token);
                        state = State.op;
                    }
                    break;

                case State.op:
                    if (newClassification == TokenKind.op && token == zzcez.zz1af4zz("Jg.."))
                    {
                        AddToken(token);
                        state = State.greater;
                    }
                    else if (newClassification == TokenKind.op && token == zzcez.zz1af4zz("Mw.."))
                    {
                        AddToken(token);
                        state = State.colon;
                    }
                    else if (newClassification == TokenKind.op && (token == zzcez.zz1af4zz("Jjc.") || token == zzcez.zz1af4zz("MzM.") || token == zzcez.zz1af4zz("Jw..")))
                    {
                        AddToken(token);
                        state = State.identifier; // As a special case, we let the identifier consume the '<'s - useful for templates with 'a.b<c', '[]s', etc.
                    }
                    else if (newClassification == TokenKind.op && token.StartsWith(zzcez.zz1af4zz("ISI.")))
                    {
                        // Only the fixed prefix is stored. MarkFlushPoint gets the whole token so
                        // the extra length becomes overhang.
                        AddToken((zzcez.zz1af4zz("ISI.")));
                        MarkFlushPoint(token);
                        state = State.anything;
                    }
                    else if (newClassification == TokenKind.op && token == zzcez.zz1af4zz("VA.."))
                    {
                        AddToken(token);
                        state = State.close_bracket;
                    }
                    else
                    {
                        // Release
                    }

                    break;

                case State.greater:
                    if (newClassification == TokenKind.op && token == zzcez.zz1af4zz("Nw.."))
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
                    if (newClassification == TokenKind.op && token == zzcez.zz1af4zz("Mw.."))
                    {
                        AddToken(zzcez.zz1af4zz("M w.."));
                        state = State.identifier;
                    }
                    break;

                case State.close_bracket:
                    if (newClassification == TokenKind.identifier || newClassification == TokenKind.number || IsIndexToken(token))
                    {
                        AddToken(token);
                        no_save_unflushed = true;
                    }
                    else if (newClassification == TokenKind.op && token.StartsWith(zzcez.zz1af4zz("Vg..")))
                    {
                        // Same as above: the prefix is stored, and the rest of the original token
                        // is reported as overhang on flush.
                        AddToken(zzcez.zz1af4zz("Vg.."));
                        MarkFlushPoint(token);
                        if (token == zzcez.zz1af4zz("Vic."))
                        {
                            AddToken(zzcez.zz1af4zz("J w.."));
                            state = State.identifier;
                        }
                        else if (token == zzcez.zz1af4zz("ViY3"))
                        {
                            AddToken(zzcez.zz1af4zz("Jjc."));
                            state = State.identifier;
                        }
                        else state = State.op;
                    }
                    break;
            }

            if (state == oldState && !no_save_unflushed) result = Flush(token, out backtrack, out overhang);

            return result;
        }

    }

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

    class LineTokenizer
    {
        List<ClassifiedToken> tokens = new List<ClassifiedToken>();
        public int Count;

		/// <summary>
		/// Builds the token list from the classifier spans and adds text found in the gaps between
		/// spans as extra tokens. A gap of exactly one space is skipped.
		/// </summary>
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
                if (contentType == zzcez.zz1af4zz("O1psYlw."))
                    if (t1.text == zzcez.zz1af4zz("Rl4.") || t1.text == zzcez.zz1af4zz("RnI.")) t1.classification = zzcez.zz1af4zz("Yl1eZ21i X2J eaw..");

                tokens.Add(t1);

                // Look between the classification spans and fill in any gaps we consider relevant
				int startgap = spanToAnalyze.Start.Position;
                // The gap after the last span runs to the end of the line text. Positions are
                // absolute in the snapshot, and subtracting startgap converts them to indexes into
                // s.
                int endgap = i == lst.Count - 1 ? (s.Length + startgap) : lst[i + 1].Span.Start.Position;
                int curgap = t1.end.Position;
                if (endgap != curgap)
                    if (endgap != curgap + 1 || s[curgap - startgap] != ' ')
                    {
                        string txt = s.Substring(curgap - startgap, endgap - curgap);
                        string trim = txt.TrimStart();
                        // Leading spaces shift the token start. A gap "  x " that starts at
                        // position 10 yields token "x" spanning 12 to 13.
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
                            if (txt == zzcez.zz1af4zz("Jw..") || txt == zzcez.zz1af4zz("Jjc.") || txt == zzcez.zz1af4zz("VA..") || txt == zzcez.zz1af4zz("Vg..") || txt.StartsWith(zzcez.zz1af4zz("ISI."))) t2.classification = zzcez.zz1af4zz("aGlea 1ptaGs.");
                            else t2.classification = "";  // HACK! To ensure the in buffer state machine doesn't match the op
                            tokens.Add(t2);
                        }
                    }
            }

            Count = tokens.Count;
        }

        static private Regex identifierClassRegex = new Regex(zzcez.zz1af4zz("GW JdX m dtYl 9iXmsZdR lc a WleZ 25mXmtabWhrGXUZXGlpYG VoW1 p lb1pr YlpbZV4ZdR lcaW llaFx aZ W9aa2Ja W2VeGXUZXGlp aVprW mZe bV 5rGXUZX GlpZ l5m W 15rX2JeZV0Zd RlcaWlsbVp tYlxmXmZbXmtfYl5lXRl1GVxpaWlraGlea21yGQ.."));

        /// <summary>
        /// The name is lower-cased before matching. Names that match none of the checks are
        /// returned in lower case, not as given.
        /// </summary>
        private string NormalizeClassification(string classification)
        {
            classification = classification.ToLower();
            string nameToMatch = zzcez.zz1af4zz("GQ..") + classification + zzcez.zz1af4zz("G Q..");

            if (identifierClassRegex.Match(nameToMatch).Success) return zzcez.zz1af4zz("Yl1eZ21i X 2Jeaw..");

            if (nameToMatch.Contains(zzcez.zz1af4zz("GWh pXm tabWh rGQ.."))) return zzcez.zz1af4zz("aGle a 1ptaGs.");

            if (nameToMatch.Contains(zzcez.zz1af4zz("GW duZlteaxk."))) return zzcez.zz1af4zz("Z25m W15r");

            return classification;
        }

        /// <summary>
        /// For the last token, nextToken and nextClassName are null. ProcessToken relies on this to
        /// detect the end of the line.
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

    class FormatStringEvaluator
    {
        static Regex placeholderRegex = new Regex(zzcez.zz1af4zz("ITg1G lVVIlV0IVRXdHZ WJCIh ODU aV VUiVXY."));
        static Regex identifierRegex = new Regex(zzcez.zz1af4zz("IT g 1GiV1VSd1Jjd1 M zN1G yJVWyFU WiZzWFZ UWiZzKSYyWFYjIlVbITgaMzMi"), RegexOptions.IgnoreCase);
        static Regex radixRegex = new Regex(zzcez.zz1af4zz("JVVs I1U nIVQpJj JWJCJfHQ.."), RegexOptions.IgnoreCase);
        static Regex maxLengthRegex = new Regex(zzcez.zz1af4zz("JVVsIyFUKSY yV iQicR0."), RegexOptions.IgnoreCase);
        static Regex inStringRegex = new Regex(zzcez.zz1af4zz("JVV sIyFUKSYyViQiHQ.."), RegexOptions.IgnoreCase);
        static Regex conditionalRegex = new Regex(zzcez.zz1af4zz("V1VsIyFUV zhWJDgi VWwjVThVbCMbI V RXG1 Yj OCIbVWwjM1VsIxshVFcbViM4IhtVbCMd"));
        static Regex stripRegex = new Regex(zzcez.zz1af4zz("VylxVCkmMlomX1 lWdDEldlVs JA.."));
        static Regex pointerRegex = new Regex(zzcez.zz1af4zz("VVsp cSE4My l0 LXZZOCI kIVRaJl8 pJjJWJCI."));
        string currentFormat;
        string currentObjectExpression;
        Dictionary<string, string> cache = new Dictionary<string, string>();

		public FormatStringEvaluator()
        {
        }
		/// <summary>
		/// Replaces each placeholder with its evaluated value. The result is scanned again until a
		/// pass changes nothing, so values that contain placeholders are expanded too.
		/// </summary>
		public string Format(string objectExpression, string format, IDebugExpressionContext2 expressionContext)
        {
            currentObjectExpression = objectExpression;
            currentFormat = format;

            string s = currentFormat.Replace(zzcez.zz1af4zz("V Wc."), zzcez.zz1af4zz("Aw.."));

            string s2;
			do
            {
                s2 = s;
                MatchCollection mc = placeholderRegex.Matches(s);
                foreach (Match m in mc)
                {
                    string expression = m.Groups[1].Value;

                    string value = Evaluate(expressionContext, expression);
                    value = stripRegex.Replace(value, "");
                    // Pointer text is rewritten only when no maximum length was requested.
                    if (!maxLengthRegex.Match(expression).Success) value = pointerRegex.Replace(value, zzcez.zz1af4zz("KXEdKg.."));

                    if (value.Length >= 2 && value.StartsWith(zzcez.zz1af4zz("Gw..")) && value.EndsWith(zzcez.zz1af4zz("Gw.."))) value = value.Substring(1, value.Length - 2).Replace(zzcez.zz1af4zz("VRs."), zzcez.zz1af4zz("Gw..")).Replace(zzcez.zz1af4zz("VVU."), zzcez.zz1af4zz("V Q..")); // Remove quotes and unescape
                    value = value.Replace(zzcez.zz1af4zz("dA.."), zzcez.zz1af4zz("VXQ.")).Replace(zzcez.zz1af4zz("dg.."), zzcez.zz1af4zz("VXY."));    // Protect braces from being interpreted

                    // The expression is escaped so that its characters are matched literally
                    // inside the pattern.
                    Regex rex = new Regex(zzcez.zz1af4zz("I Tg1G lVVIlV0") + Regex.Escape(expression) + zzcez.zz1af4zz("I T g1 GlVVIlV2"));
                    s = rex.Replace(s, value.Replace(zzcez.zz1af4zz("HQ.."), zzcez.zz1af4zz("H R0."))); // Protect '$' as well
                }
            } while (s != s2);

            // Undoes the brace protection applied to the values above.
            return s.Replace(zzcez.zz1af4zz("VXQ."), zzcez.zz1af4zz("dA..")).Replace(zzcez.zz1af4zz("VXY."), zzcez.zz1af4zz("dg.."));
        }

		/// <summary>
		/// Results are cached for the lifetime of this evaluator, and the cache is never cleared
		/// here. A failed evaluation leaves the default value.
		/// </summary>
		private string Evaluate(IDebugExpressionContext2 expressionContext, string expression)
        {
            string value;
            if (!cache.TryGetValue(expression, out value))
            {
                value = zzcez.zz1af4zz("ODg4");  // Default value

                expression = expression.Trim();

                bool isAmpersand = zz148z.zz151z;
                int radix = zz148z.zz152z;
                // Suffixes are stripped in this order: radix, maximum length, conditional, then
                // position. Each strip removes the match length from the end, so each suffix is
                // assumed to be the last part of what remains.
                Match match = radixRegex.Match(expression);
                if (match.Success)
                {
                    isAmpersand = true;
                    // Int32.Parse throws on digits that do not fit an int.
                    radix = Int32.Parse(match.Groups[1].Value);
                    expression = expression.Substring(0, expression.Length - (match.Length));
                }

                int max = -1;
                match = maxLengthRegex.Match(expression);
                if (match.Success)
                {
                    max = Int32.Parse(match.Groups[1].Value);
                    // Fixed text is appended after the maximum-length suffix is removed, so the
                    // text that gets evaluated differs from the text the template shows.
                    expression = expression.Substring(0, expression.Length - (match.Length)) + zzcez.zz1af4zz("JXE.");
                }

                string valueTrue = null;
                string valueFalse = null;
                match = conditionalRegex.Match(expression);
                if (match.Success)
                {
                    expression = zzcez.zz1af4zz("ISE.") + match.Groups[1].Value + zzcez.zz1af4zz("Ih k 4G So ZMxkpIiVd");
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

                // When the expression refers to the object itself, the rule lookup below is
                // skipped.
                bool hasThis = false;

                // Names on the fixed list pass through unchanged, and one of them is replaced by
                // the object expression. Every other name is qualified with
                // currentObjectExpression.
                string newExpr = identifierRegex.Replace(expression,
                    match1 =>
                    {
                        string name = match1.Groups[1].Value;
                        if (name == zzcez.zz1af4zz("WA..")) hasThis = true;
                        return name == zzcez.zz1af4zz("WA..") ? zzcez.zz1af4zz("I Q..") + currentObjectExpression + zzcez.zz1af4zz("Ig..") : name == zzcez.zz1af4zz("Z 25lZ Wltaw..") ? zzcez.zz1af4zz("Z25 lZWltaw..") : name == zzcez.zz1af4zz("Z25l ZQ..") ? zzcez.zz1af4zz("Z25lZQ..") : name == zzcez.zz1af4zz("R2htYWJ nYA..") ? zzcez.zz1af4zz("R2htYWJnYA..") : name == zzcez.zz1af4zz("b2hiXQ..") ? zzcez.zz1af4zz("b2 hi XQ..") : name == zzcez.zz1af4zz("W2hoZQ..") ? zzcez.zz1af4zz("W2h o ZQ..") : name == zzcez.zz1af4zz("Ymdt") ? zzcez.zz1af4zz("Ymdt") : name == zzcez.zz1af4zz("bGFoa20.") ? zzcez.zz1af4zz("bGFoa20.") : name == zzcez.zz1af4zz("X GFaaw..") ? zzcez.zz1af4zz("XG Faaw..") : currentObjectExpression + zzcez.zz1af4zz("Jw..") + name;
                    }
                    );

                Microsoft.VisualStudio.Debugger.Interop.IDebugProperty2 prop = null;
                Microsoft.VisualStudio.Debugger.Interop.DEBUG_PROPERTY_INFO[] propInfo = null;
                if (zz1dcz.zz1f4z(expressionContext, newExpr, ref prop, ref propInfo))
                {
                    string language = null;
                    bool hasValue = false;
                    zz1dcz.zz1ddz ruleResult = zz1dcz.zz1ddz.RuleNotFound;
                    // If hasThis is set, ruleResult stays RuleNotFound and neither branch below
                    // runs.
                    if (!hasThis) ruleResult = zz1dcz.zz1f3z(newExpr, propInfo[0].bstrType, "", expressionContext, ref value, false, ref language);

                    if (ruleResult == zz1dcz.zz1ddz.BlankRuleFound)
                    {
                        value = "";
                    }
                    else if (ruleResult == zz1dcz.zz1ddz.Success)
                    {
                        value = propInfo[0].bstrValue;
                        hasValue = zz1dcz.zz1f5z(prop, propInfo, ref value, ref language);

                        value = zz1dcz.zz151z(value, propInfo[0].bstrType, isAmpersand, radix);

                        if (max > 0) value = zz1dcz.zz1efz(value, max);
                    }
                    if (isInString)
                    {
                        // When hasValue is set, inStringPos + 1 characters are kept and one
                        // character is appended. With inStringPos 3 and a 10-char value, the
                        // result is 4 characters plus the appended one. Otherwise inStringPos
                        // characters are kept.
                        if (hasValue) value = value.Length <= (inStringPos + 1) ? value : value.Substring(0, inStringPos + 1) + zzcez.zz1af4zz("Gw..");
                        else value = value.Length <= (inStringPos) ? value : value.Substring(0, inStringPos);
                    }
                }

                if (valueTrue != null)
                {
                    // The labels apply only when evaluation produced something other than the
                    // default and the value equals one of the two fixed strings.
                    if (value != zzcez.zz1af4zz("ODg4"))
                        if (value == zzcez.zz1af4zz("K g..") || value == zzcez.zz1af4zz("KQ.."))
                            value = value == zzcez.zz1af4zz("K Q..") ? valueFalse : valueTrue;
                }

                // The guard stops Add from throwing on a duplicate key.
                if (!cache.ContainsKey(expression)) cache.Add(expression, value);
            }

            return value;
        }
    }

    class WatchValue
    {
        public string formattedValue;
        public string value = "";
        public string type = "";
        public WatchValue(string v, string fv, string t)
        {
            value = v;
            formattedValue = fv;
            type = t;
        }
    }

    class WatchItem
    {
        static Regex prefixRegex = new Regex(zzcez.zz1af4zz("IS ckOC JVWw.."));

        public string prefix;
        public DateTime lastUpdated;
        public string value = "";
        public string formattedValue = "";

        public HashSet<int> lineNumbers;
        public int lineNumber;
        public string type = "";
        public bool isPending;
        public bool hasError;

        public WatchItem(string expression)
        {
            // prefix is empty when the expression doesn't match.
            Match match = prefixRegex.Match(expression);
            if (match.Success)
            {
                prefix = match.Groups[1].Value;
            }
            else prefix = "";
        }
    }

    static class StringExtensions
    {
        /// <summary>
        /// Returns the last iMaxLength characters, so "abcdef".Right(3) is "def". Null or empty
        /// input gives an empty string. A negative iMaxLength makes Substring throw.
        /// </summary>
        public static string Right(this string sValue, int iMaxLength)
        {
            // If string is null or empty, return an empty string
            if (String.IsNullOrEmpty(sValue))
                sValue = String.Empty;
            // Check Length
            else if (sValue.Length > iMaxLength)
                sValue = sValue.Substring(sValue.Length - iMaxLength, iMaxLength);

            return sValue;
        }
    }

    /// <summary>
    /// Lets a raw window handle be passed where Windows Forms expects an IWin32Window.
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

    interface IInlineWatchClient
    {
        bool WantsLocals();
        void OnExpressionsDirty(uint LineNumber, uint Column, IDebugExpressionContext2 expressionContext, zzdbz[] localVariables);
        void OnExitBreakMode();
        void RemoveAllTags();

        void HardReset();
    }

}
