/*
 * Expands $$expr$$ blocks in a format string by evaluating each expression through a debugger
 * expression context and splicing the text of its value back in. Expand repeats passes until one
 * changes nothing, so values that themselves contain blocks are expanded in turn. Evaluate strips
 * option suffixes (${U..}, ${..k}, ${s..} and a ?: choice), rewrites placeholders against the
 * current object through PlaceholderEvaluator, evaluates with Helpers and then applies the
 * options. currentObject is shared by Expand and the evaluator, and results are cached per
 * instance.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.Interop;

using System.Text.RegularExpressions;

namespace IxreLix
{
    class FormatExpander
    {
        private string formatText;
        private string currentObject;
        /// <summary>
        /// Keyed by the untrimmed expression text alone; currentObject is not part of the key, so
        /// an instance reuses a value across Expand calls.
        /// </summary>
        private Dictionary<string, string> valueCache = new Dictionary<string, string>();

        /// <summary>
        /// Delimiters preceded by a backslash do not count; the lazy group stops at the first
        /// closing $$.
        /// </summary>
        private static Regex embeddedPattern = new Regex(@"(?<!\\)\$\$(.*?)(?<!\\)\$\$");
        private static Regex placeholderPattern = new Regex(@"@((\{?D\{?|)[Xx]+|\{?\{H\}|)|r([VXx]+|)|v(\d+|)", RegexOptions.IgnoreCase);
        private static Regex hexPattern = new Regex(@"\$\{U(\d+)\}", RegexOptions.IgnoreCase);
        private static Regex scalarPattern = new Regex(@"\$\{(\d+)k\}", RegexOptions.IgnoreCase);
        private static Regex lengthPattern = new Regex(@"\$\{s(\d+)\}", RegexOptions.IgnoreCase);
        private static Regex choicePattern = new Regex(@"^(.*)\?(.*):(.*)$");
        private static Regex noisePattern = new Regex(@"=\|\$Y\$=| \[i\d+\]|@\{P\\\}|@\{,at\}|\{, *\.\.\. *\}");
		/// <summary>
		/// Matches an escaped \" or \$, or a pair of quotes enclosing only backslash escapes such
		/// as ""; the balancing group pairs the two quotes.
		/// </summary>
		private static Regex quotePattern = new Regex(@"(\\([\" + "\"" + @"\$]))|((?<quote>"")(\\.)*?(?<escape>\\)?(?<-quote>""))");

        /// <summary>
        /// Expands the embedded expressions of a format string into watch values.
        /// </summary>
        /// <param name="objectExpression">The text of an unmodified watch expression, e.g. "cells[i]".</param>
        /// <param name="format">The format string holding the embedded expressions.</param>
        /// <param name="expressionContext">IDebugExpressionContext2 expression context used to evaluate the expressions.</param>
        public string Expand(string objectExpression, string format, IDebugExpressionContext2 expressionContext)
        {
            currentObject = objectExpression;
            formatText = format;

            string o = formatText;

            // Escaped dollars become % before matching, so they cannot form delimiters; they are
            // not turned back afterwards.
            o = o.Replace("\\$", "%");

            // Keep going until we can replace no more.

            string last_o;
            // Each pass evaluates every block present; a block seen again is served from the
            // cache.
            do
            {
                last_o = o;

                // Replace $ symbols

                MatchCollection matches = embeddedPattern.Matches(o);
                foreach (Match match in matches)
                {
                    string expr = match.Groups[1].Value;
                    string str = Evaluate(expressionContext, expr);

                    str = noisePattern.Replace(str, "");

                    // Values of ${Nk} expressions skip the quote rewrite.
                    if (!scalarPattern.Match(expr).Success)
                        str = quotePattern.Replace(str, "@@I");
                    // A value wrapped in quotes loses them and its \" and \$ escapes are undone,
                    // e.g. the quoted a\"b becomes a"b.
                    if (str.Length >= 2 && str.StartsWith("\"") && str.EndsWith("\""))
                        str = str.Substring(1, str.Length - 2).Replace("\\\"", "\"").Replace(@"\$", @"$");

					// @% and @o are held as @($) and @{$} while blocks are replaced, and turned
					// back once the loop ends.
					str = str.Replace("@%", "@($)").Replace("@o", "@{$}");

                    // Every occurrence of this block in o is replaced, not only the matched one; $
                    // is doubled because it is special in a Regex replacement string.
                    Regex r = new Regex(@"(?<!\\)\$\$" + Regex.Escape(expr) + @"(?<!\\)\$\$");
                    o = r.Replace(o, str.Replace("$", "$$"));
                }
            }
            while (o != last_o);

            return o.Replace("@($)", "@%").Replace("@{$}", "@o");
        }

        private string Evaluate(IDebugExpressionContext2 expressionContext, string expression)
        {
            string result;
            string cacheKey = expression;
            if (valueCache.TryGetValue(cacheKey, out result))
                return result;

            // Remains the result when evaluation fails, and then the ?: choice is not applied.
            result = "????";

            expression = expression.Trim();

            // Defaults come from Settings and are overridden by a ${U<n>} suffix, e.g. "x${U4}"
            // gives is_hex true, min_pad 4 and expression "x".
            bool is_hex = Settings.limitDecimals;
            int min_pad = Settings.limitDecimalsTo;
            {
                Match match = hexPattern.Match(expression);
                if (match.Success)
                {
                    is_hex = true;
                    min_pad = int.Parse(match.Groups[1].Value);
                    // match.Length characters are cut from the end, so the suffix is taken to be
                    // last; the same holds for the other suffixes.
                    expression = expression.Substring(0, expression.Length - match.Length);
                }
            }

            int hex_len = -1;
            {
                Match match = scalarPattern.Match(expression);
                if (match.Success)
                {
                    hex_len = int.Parse(match.Groups[1].Value);
                    // E.g. "v${3k}" becomes "v(Scalar)" with hex_len 3, later passed to
                    // LimitFraction.
                    expression = expression.Substring(0, expression.Length - match.Length) + "(Scalar)";
                }
            }

            string opt1 = null;
            string opt2 = null;
            {
                // The greedy groups split at the last ? and the last : after it, e.g. "a::b?x:y"
                // gives expression "(a::b)", opt1 "x" and opt2 "y".
                Match match = choicePattern.Match(expression);
                if (match.Success)
                {
                    expression = "(" + match.Groups[1].Value + ")";
                    opt1 = match.Groups[2].Value;
                    opt2 = match.Groups[3].Value;
                }
            }

            bool is_str = false;
            int str_len = 0;
            {
                Match match = lengthPattern.Match(expression);
                if (match.Success)
                {
                    is_str = true;
                    str_len = int.Parse(match.Groups[1].Value);
                    expression = expression.Substring(0, expression.Length - match.Length);
                }
            }

            bool hasThis = false;

            string expression1 = expression;
            {
                PlaceholderEvaluator evaluator = new PlaceholderEvaluator();
                evaluator.owner = this;
                evaluator.hasThis = false;

                // hasThis records whether the object itself was substituted.
                expression1 = placeholderPattern.Replace(expression1, new MatchEvaluator(evaluator.Evaluate));
                hasThis = evaluator.hasThis;
            }

            IDebugProperty2 property = null;
            DEBUG_PROPERTY_INFO[] propertyInfo = null;

            if (Helpers.Evaluate(expressionContext, expression1, ref property, ref propertyInfo))
            {
                bool quoted = false;
                string ruleOption = null;
                Helpers.RuleResult rule = Helpers.RuleResult.RuleNotFound;

                // When the object itself was substituted, rule lookup is skipped and rule stays
                // RuleNotFound, so the debugger's value is used.
                if (hasThis == false)
                {
                    rule = Helpers.ApplyRule(expression1, propertyInfo[0].bstrType, "", expressionContext, ref result, false, ref ruleOption);
                }
                // BlankRuleFound gives an empty value. RuleNotFound falls back to the debugger's
                // value, expanded and formatted, then limited by ${Nk}. Any other outcome keeps
                // what ApplyRule wrote.
                if (rule == Helpers.RuleResult.BlankRuleFound)
                    result = "";
                else if (rule == Helpers.RuleResult.RuleNotFound)
                {
                    result = propertyInfo[0].bstrValue;
                    quoted = Helpers.GetRawString(property, propertyInfo, ref result, ref ruleOption);
                    result = Helpers.FormatValue(result, propertyInfo[0].bstrType, is_hex, min_pad);

                    if (hex_len > 0)
                        result = Helpers.LimitFraction(result, hex_len);
                }

                if (is_str)
                {
                    // A quoted value keeps str_len characters after its opening quote and gains
                    // "...", e.g. the 8-character quoted "abcdef" with ${s3} gives "abc...; an
                    // unquoted value is only cut to str_len.
                    if (quoted)
                        result = result.Length <= str_len + 1 ? result : result.Substring(0, str_len + 1) + "...";
                    else
                        result = result.Length <= str_len ? result : result.Substring(0, str_len);
                }
            }

            if (opt1 != null && result != "????")
            {
                // A zero result, "0" or a null pointer as sixteen zeros, gives the text after :,
                // and any other value the text before it.
                result = result == "0" || result == "0000000000000000" ? opt2 : opt1;
            }

            if (!valueCache.ContainsKey(cacheKey))
                valueCache.Add(cacheKey, result);

            return result;
        }

        class PlaceholderEvaluator
        {
            public bool hasThis;
            public FormatExpander owner;

            /// <summary>
            /// Group 1 is the name: "1" yields the current object in double parentheses and sets
            /// hasThis, the listed fixed names stay as they are, and any other name becomes a
            /// member of the current object, e.g. x with cells[i] gives cells[i].x.
            /// </summary>
            public string Evaluate(Match match)
            {
                string name = match.Groups[1].Value;

                if (name == "1")
                    hasThis = true;

                if (name == "1")
                    return string.Format("(({0}))", owner.currentObject);
                else if (name == "currentCallee")
                    return "currentCallee";
                else if (name == "currentRecipient")
                    return "currentRecipient";
                else if (name == "creatorClass")
                    return "creatorClass";
                else if (name == "creator")
                    return "creator";
                else if (name == "controllerClass")
                    return "controllerClass";
                else if (name == "controller")
                    return "controller";
                else if (name == "implicitController")
                    return "implicitController";
                else if (name == "lastArg")
                    return "lastArg";
                else
                    return owner.currentObject + "." + name;
            }
        }
    }
}
