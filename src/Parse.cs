/*
 * Expands a format string by replacing each embedded expression with its value, evaluated in a
 * debugger expression context. EvalInFrameContext finds each expression, gets its text from
 * GetAtomValue, normalizes that text and substitutes it back. It repeats whole passes until one
 * changes nothing. GetAtomValue strips option suffixes, rewrites names relative to the object
 * expression, then evaluates and formats through Helpers. It reads the object expression that
 * EvalInFrameContext stores, so it depends on that call having run first.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Diagnostics;

namespace IxreLix {
    class Parse {
        /// <summary>
        /// These patterns are decoded once, when the type initializes; a pattern that fails to
        /// parse would surface as a TypeInitializationException on first use of Parse.
        /// </summary>
        static Regex rxEvalRaw = new Regex(Protection.Decode("ITg1G lVVIlV 0I VR XdHZ WJCIh OD UaVVUiVXY."));
        static Regex rxDecimals = new Regex(Protection.Decode("VVspc SE4Myl0L XZZOCI k IVRaJl8pJ jJWJCI."));
        static Regex rxCleanSpaces = new Regex(Protection.Decode("VylxVCkmMlomX1lW dDEldlVs JA.."));
        /// <summary>
        /// Keyed by each expression exactly as captured, before trimming. Nothing in this class
        /// removes entries, so results last for the life of the instance.
        /// </summary>
        Dictionary<string, string> cache = new Dictionary<string, string>();
        public Parse() { }
        /// <summary>
        /// These fields are the state shared between EvalInFrameContext and the rewrite delegate in
        /// GetAtomValue.
        /// </summary>
        string objectExpression, format;
        public string EvalInFrameContext(string objectExpression, string format, Microsoft.VisualStudio.Debugger.Interop.IDebugExpressionContext2 expressionContext) {
            this.objectExpression = objectExpression;
            this.format = format;
            var value = this.format.Replace(Protection.Decode("VWc."), Protection.Decode("Aw.."));
            string previous;
            // Substituted text can contain new expression matches, and the next pass evaluates
            // them. The loop ends on the first pass that leaves value unchanged, which is the
            // first pass when the format has no matches.
            do {
                previous = value;
                var matches = rxEvalRaw.Matches(value);
                // The match list is taken at the start of the pass. Each capture's own regex
                // replaces every occurrence at once, and a repeat of the same capture is then
                // served from the cache.
                foreach (Match m in matches)
                {
                    string cap = m.Groups[1].Value;
                    string findStr = this.GetAtomValue(expressionContext, cap);

                    findStr = rxCleanSpaces.Replace(findStr, "");
                    // Decimal trimming is skipped when the capture has a digit suffix, because
                    // GetAtomValue has already limited the fraction with LimitFraction.
                    if (!rxPrecision.Match(cap).Success)
                        findStr = rxDecimals.Replace(findStr, Protection.Decode("KXE d Kg.."));
                    // Requiring a length of at least 2 keeps a lone delimiter from counting as
                    // both the start and the end. When the text is wrapped, the outer characters
                    // are dropped and two inner sequences are unescaped.
                    if (findStr.Length >= 2 && findStr.StartsWith(Protection.Decode("Gw..")) && findStr.EndsWith(Protection.Decode("Gw..")))
                        findStr = findStr.Substring(1, findStr.Length - 2)
                            .Replace(Protection.Decode("V Rs."), Protection.Decode("Gw.."))
                            .Replace(Protection.Decode("VVU."), Protection.Decode("VQ.."));
                    // These two substrings are swapped for placeholders during the passes and
                    // restored only by the final return.
                    findStr = findStr.Replace(Protection.Decode("dA.."), Protection.Decode("VXQ.")).Replace(Protection.Decode("dg.."), Protection.Decode("VXY."));

                    // Escaping the capture makes any regex characters in the expression match
                    // literally.
                    Regex rx = new Regex(Protection.Decode("ITg1G lVVIlV0") + Regex.Escape(cap) + Protection.Decode("ITg1GlVVI lV2"));
                    // The replacement text has one sequence rewritten first, because Regex.Replace
                    // treats its replacement argument as a substitution pattern, not literal text.
                    value = rx.Replace(value, findStr.Replace(Protection.Decode("HQ.."), Protection.Decode("HR0.")));
                }
            } while (value != previous);
            return value.Replace(Protection.Decode("VXQ."), Protection.Decode("d A..")).Replace(Protection.Decode("VXY."), Protection.Decode("dg.."));
        }

        static Regex rxHasPrecision = new Regex(Protection.Decode("JV VsI1UnIVQpJ jJWJ C JfHQ.."), RegexOptions.IgnoreCase);
        static Regex rxPrecision = new Regex(Protection.Decode("JVV sIyFUK SYyViQicR0."), RegexOptions.IgnoreCase);
        static Regex rxMaxLength = new Regex(Protection.Decode("JVVsIyFU KSYyViQiHQ.."), RegexOptions.IgnoreCase);
        static Regex rxIfThen = new Regex(Protection.Decode("V1 Vs IyFUVzhWJ DgiVWwjVThVbCMbIV RXG1Yj OCIbVW wj M1VsIxshVFcbViM4IhtVbCMd"));
        /// <summary>
        /// Option suffixes are checked in a fixed order: precision, digit limit, choice, then
        /// maximum length. Each check runs on the expression left by the one before it.
        /// </summary>
        string GetAtomValue(IDebugExpressionContext2 expressionContext, string expression) {
            string result;
            string cacheKey = expression;
            if (cache.TryGetValue(cacheKey, out result))
                return result; // Return the cached value
            // The fallback stays when evaluation fails, and it is cached like any other result, so
            // a failed expression is not retried on this instance.
            result = Protection.Decode("ODg4");
            expression = expression.Trim();
            bool hasPrecision = Settings.limitDecimals;
            int precision = Settings.limitDecimalsTo;
            Match m = rxHasPrecision.Match(expression);
            if (m.Success) {
                hasPrecision = true;
                // int.Parse throws when the captured number exceeds the Int32 range; that
                // exception leaves the method before anything is cached.
                precision = int.Parse(m.Groups[1].Value);
                // This removes m.Length characters from the end, which equals the matched text
                // only when the match sits at the end. For example, a 12-character expression with
                // a 3-character match keeps its first 9 characters.
                expression = expression.Substring(0, expression.Length - m.Length);
            }
            int digitMatch = -1;
            m = rxPrecision.Match(expression);
            if (m.Success) {
                digitMatch = int.Parse(m.Groups[1].Value);
                // digitMatch is applied later only when it is positive, so a digit count of zero
                // leaves the fraction untouched.
                expression = expression.Substring(0, expression.Length - m.Length) + Protection.Decode("JXE.");
            }
            string firstChoice = null, secondChoice = null;
            m = rxIfThen.Match(expression);
            if (m.Success) {
                // Only group 1 is evaluated; the two alternatives are held back and chosen after
                // evaluation.
                expression = Protection.Decode("ISE.") + m.Groups[1].Value + Protection.Decode("Ihk 4 G SoZMxkpIiVd");
                firstChoice = m.Groups[2].Value;
                secondChoice = m.Groups[3].Value;
            }

            bool hasMaxLength = false;
            int maxLength = 0;
            m = rxMaxLength.Match(expression);
            if (m.Success)
            {
                hasMaxLength = true;
                maxLength = int.Parse(m.Groups[1].Value);
                expression = expression.Substring(0, expression.Length - m.Length);
            }
            bool hasThis = false;
            // One token is replaced by objectExpression wrapped in decoded text, and it sets
            // hasThis. A fixed set of tokens is returned unchanged. Any other name is prefixed
            // with objectExpression and a separator. hasThis is a captured local, so the value set
            // inside the delegate is visible after Replace returns.
            string newArg = rxThisArg.Replace(expression, new MatchEvaluator(delegate (Match match) {
                var dots = match.Groups[1].Value;
                if (dots == Protection.Decode("WA..")) hasThis = true;
                if (dots == Protection.Decode("WA.."))
                    return Protection.Decode("IQ..") + objectExpression + Protection.Decode("Ig..");
                if (dots == Protection.Decode("Z25l ZW ltaw.."))
                    return Protection.Decode("Z 25lZWltaw..");
                if (dots == Protection.Decode("Z2 5l ZQ.."))
                    return Protection.Decode("Z2 5lZQ..");
                if (dots == Protection.Decode("R 2h tYW JnYA.."))
                    return Protection.Decode("R 2 h t YWJnYA..");
                if (dots == Protection.Decode("b 2hi XQ.."))
                    return Protection.Decode("b2hi XQ..");
                if (dots == Protection.Decode("W2hoZQ.."))
                    return Protection.Decode("W2hoZQ..");
                if (dots == Protection.Decode("Ymdt"))
                    return Protection.Decode("Ymdt");
                if (dots == Protection.Decode("bGFoa20."))
                    return Protection.Decode("bGFoa20.");
                if (dots == Protection.Decode("XGFaaw.."))
                    return Protection.Decode("XGFaa w..");
                return objectExpression + Protection.Decode("Jw..") + dots;
            }));

            IDebugProperty2 prop = null;
            DEBUG_PROPERTY_INFO[] propInfo = null;
            // propInfo[0] is read only on success; a failed evaluation leaves the fallback text in
            // result.
            if (Helpers.Evaluate(expressionContext, newArg, ref prop, ref propInfo))
            {
                bool foundValue = false;
                string fullValue = null;
                Helpers.RuleResult ruleStatus = Helpers.RuleResult.RuleNotFound;
                // Text rules may write result through ref. When hasThis is set, ruleStatus stays
                // RuleNotFound and the debugger's own value is used.
                if (!hasThis)
                    ruleStatus = Helpers.ApplyRule(newArg, propInfo[0].bstrType, "", expressionContext, ref result, false, ref fullValue);
                if (ruleStatus == Helpers.RuleResult.BlankRuleFound)
                    result = "";
                else if (ruleStatus == Helpers.RuleResult.RuleNotFound)
                {
                    result = propInfo[0].bstrValue;
                    // May replace result and fullValue through ref; its return value selects the
                    // truncation branch below.
                    foundValue = Helpers.GetRawString(prop, propInfo, ref result, ref fullValue);
                    result = Helpers.FormatValue(result, propInfo[0].bstrType, hasPrecision, precision);
                    if (digitMatch > 0)
                        result = Helpers.LimitFraction(result, digitMatch);
                }
                if (hasMaxLength) {
                    // When a raw string was found, one extra character is kept and a closing
                    // marker is appended. With maxLength 5, a 10-character result becomes its
                    // first 6 characters plus the marker. Otherwise it is cut to exactly 5
                    // characters.
                    if (foundValue)
                        result = result.Length <= maxLength + 1 ? result : result.Substring(0, maxLength + 1) + Protection.Decode("Gw..");
                    else
                        result = result.Length <= maxLength ? result : result.Substring(0, maxLength);
                }
            }

            // The choice applies only to a successful result equal to one of two decoded values;
            // any other result is returned unchanged.
            if (firstChoice != null && result != Protection.Decode("ODg4")) {
                if (result == Protection.Decode("Kg..") || result == Protection.Decode("K Q.."))
                    result = result == Protection.Decode("KQ..") ? secondChoice : firstChoice;
            }

            // Stored under the original, untrimmed key.
            if (!cache.ContainsKey(cacheKey))
                cache.Add(cacheKey, result);
            return result;
        }

        static Regex rxThisArg = new Regex(Protection.Decode("IT g1 Gi V 1V Sd1Jjd1MzN1 GyJVWyFUWiZ z WFZUWiZz KSYyWF YjIlVbITgaMzMi"), RegexOptions.IgnoreCase);
    }
}
