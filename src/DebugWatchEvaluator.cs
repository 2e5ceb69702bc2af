namespace IxreLix
{
  using System;
  using System.Text.RegularExpressions;
  using Microsoft.VisualStudio.Debugger.Interop;

  // This class eval's a debug watch.  It is backed by a cache of the
  // expressions it has already evaluated.
  internal class DebugWatchEvaluator
  {
    // The value of the string to display.
    private string format;

    // The string that we were asked to evaluate.
    private string objectExpression;

    // A map of expressions that have already been evaluated and
    // their values.
    private System.Collections.Generic.Dictionary<string, string> cache = new System.Collections.Generic.Dictionary<string, string>();

    /// <summary>
    /// Replaces each placeholder in the template with its evaluated value and repeats until a pass
    /// changes nothing. Cache entries are keyed by placeholder text alone and are never cleared
    /// here, so they outlive the objectExpression of the call that made them.
    /// </summary>
    public string Evaluate(string objectExpression, string format, IDebugExpressionContext2 expressionContext)
    {
      // Stored in fields because MapParameter reads objectExpression from inside a regex callback,
      // where it cannot be passed as an argument.
      this.objectExpression = objectExpression;
      this.format = format;

      string expectedText = this.format.Replace(Protection.Decode("VWc."), Protection.Decode("Aw.."));
      
      // A value that brings in another placeholder is expanded on a later pass. The loop ends only
      // when a whole pass leaves the text the same.
      while (true)
      {
        string previousText = expectedText;

        // Match all expression placeholders
        MatchCollection startToEndMatches = placeholderRegex.Matches(expectedText);

        // Each replace below swaps every copy of that exact placeholder at once. A repeated
        // placeholder is served from the cache.
        foreach (Match startToEndMatch in startToEndMatches)
        {
          // Evalulate the expression
          string expression = startToEndMatch.Groups[1].Value;
          string evaluation = this.EvaluateExpression(expressionContext, expression);
          evaluation = cleanupRegex.Replace(evaluation, "");

          // Tidy up the result unless the expression carries a number hint
          if (!numberHintRegex.Match(expression).Success)
          {
            evaluation = quoteRegex.Replace(evaluation, Protection.Decode("K XEdKg.."));
          }

          // Remove any leading/trailing quotes that are visible to the user
          if (evaluation.Length > 1 && evaluation.StartsWith(Protection.Decode("Gw..")) && evaluation.EndsWith(Protection.Decode("Gw..")))
          {
            evaluation = evaluation.Substring(1, evaluation.Length - 2)
                .Replace(Protection.Decode("VRs."), Protection.Decode("G w..")) 
                .Replace(Protection.Decode("VVU."), Protection.Decode("VQ.."));
          }

          // HACK: Somewhere along the way things are being unescaped twice, or things
          // have already been unescaped at the point they are passed through here
          evaluation = evaluation.Replace(Protection.Decode("dA.."), Protection.Decode("VXQ.")).Replace(Protection.Decode("d g.."), Protection.Decode("VXY."));

          // Replace all matches with the evaluation
          Regex exactExpression = new Regex(Protection.Decode("ITg1GlVV IlV0") + Regex.Escape(expression) + Protection.Decode("ITg1GlVVIlV2"));
          // Regex.Escape makes characters in the expression match literally rather than as pattern
          // syntax.
          expectedText = exactExpression.Replace(expectedText, evaluation.Replace(Protection.Decode("HQ.."), Protection.Decode("HR0.")));
        }

        // Loop until nothing is changed
        if (expectedText == previousText)
        {
          break;
        }
      }

      // HACK: Somewhere along the way things are being unescaped twice, or things
      // have already been unescaped at the point they are passed through here
      return expectedText.Replace(Protection.Decode("V XQ."), Protection.Decode("dA..")).Replace(Protection.Decode("V XY."), Protection.Decode("dg.."));
    }

    /// <summary>
    /// Group 1 of a match is the expression passed to EvaluateExpression.
    /// </summary>
    private static Regex placeholderRegex = new Regex(Protection.Decode("ITg1GlVV IlV0IVRXd HZWJCI hODUaVVUiVXY."));

    private static Regex parameterRegex = new Regex(Protection.Decode("ITg1Gi V 1VSd1Jjd1MzN1GyJV WyFUWiZzWF ZUWiZzKSYy WFYj Il VbITgaMzMi"), RegexOptions.IgnoreCase);

    private static Regex decimalsHintRegex = new Regex(Protection.Decode("JVVsI1Un IVQpJjJWJCJfHQ.."), RegexOptions.IgnoreCase);

    private static Regex numberHintRegex = new Regex(Protection.Decode("JVVsIyFUKS YyViQicR0."), RegexOptions.IgnoreCase);

    private static Regex truncateHintRegex = new Regex(Protection.Decode("JV VsIyFUKSYyV iQiHQ.."), RegexOptions.IgnoreCase);

    private static Regex choiceHintRegex = new Regex(Protection.Decode("V1 VsIyFU VzhWJDgiVWwjVThVbCMb IVRXG1YjOCIbVWwj M1VsIxshVFcbViM4IhtVbCMd"));

    private static Regex cleanupRegex = new Regex(Protection.Decode("Vylx VCkmMlomX1lW d DEld lVsJA.."));

    private static Regex quoteRegex = new Regex(Protection.Decode("V VspcSE4Myl 0LXZZO CIkIVRaJl8pJjJWJCI."));

    private string EvaluateExpression(IDebugExpressionContext2 expressionContext, string expression)
    {
      string text;
      if (!this.cache.TryGetValue(expression, out text))
      {
        // The key is taken before trimming and hint stripping rewrite the expression, so it
        // matches the raw group text later lookups pass in.
        string cacheKey = expression;
        bool isStringHintSpecified = false;
        bool limitDecimals = Settings.limitDecimals;
        int limitDecimalsTo = Settings.limitDecimalsTo;
        int truncateLength = 0;
        int numberHint = -1;
        string valueTrue = null;
        string valueFalse = null;

        // Starting value kept when evaluation fails. The choice mapping below compares against the
        // same text to skip failed results.
        text = Protection.Decode("ODg4");
        expression = expression.Trim();

        // Hints are stripped in this order, each regex seeing what earlier steps left. Cutting
        // m.Length characters off the end assumes the hint sits at the end.
        Match m = decimalsHintRegex.Match(expression);
        if (m.Success)
        {
          limitDecimals = true;
          limitDecimalsTo = int.Parse(m.Groups[1].Value);
          expression = expression.Substring(0, expression.Length - m.Length);
        }

        m = numberHintRegex.Match(expression);
        if (m.Success)
        {
          numberHint = int.Parse(m.Groups[1].Value);
          expression = expression.Substring(0, expression.Length - m.Length) + Protection.Decode("JXE.");
        }

        m = choiceHintRegex.Match(expression);
        if (m.Success)
        {
          expression = Protection.Decode("ISE.") + m.Groups[1].Value + Protection.Decode("I hk4GSoZM x kpIiVd");
          // Only the choice mapping after evaluation reads them.
          valueTrue = m.Groups[2].Value;
          valueFalse = m.Groups[3].Value;
        }

        m = truncateHintRegex.Match(expression);
        if (m.Success)
        {
          isStringHintSpecified = true;
          truncateLength = int.Parse(m.Groups[1].Value);
          expression = expression.Substring(0, expression.Length - m.Length);
        }

        // MapParameter sets this during the Replace below, so it is cleared first to keep one
        // expression's state out of the next.
        this.hasThis = false;
        string eval = parameterRegex.Replace(expression, new MatchEvaluator(MapParameter));

        IDebugProperty2 ideProp = null;
        DEBUG_PROPERTY_INFO[] debugInfo = null;
        // On failure, text keeps its starting value and is still cached, so a failed expression is
        // not evaluated again.
        if (Helpers.Evaluate(expressionContext, eval, ref ideProp, ref debugInfo))
        {
          bool isSimpleString = false;
          string defaultText = null;
          Helpers.RuleResult rule = Helpers.RuleResult.RuleNotFound;

          if (!this.hasThis)
          {
            rule = Helpers.ApplyRule(eval, debugInfo[0].bstrType, "", expressionContext, ref text, false, ref defaultText);
          }

          if (rule == Helpers.RuleResult.BlankRuleFound)
          {
            // Empty it and carry on
            text = "";
          }
          else if (rule == Helpers.RuleResult.RuleNotFound)
          {
            // Use the value
            text = debugInfo[0].bstrValue;

            // Tweak obscured/hidden/faked strings
            isSimpleString = Helpers.GetRawString(ideProp, debugInfo, ref text, ref defaultText);

            // Format it nicely
            text = Helpers.FormatValue(text, debugInfo[0].bstrType, limitDecimals, limitDecimalsTo);

            // Pad numbers
            if (numberHint > 0)
            {
              text = Helpers.LimitFraction(text, numberHint);
            }
          }

          // Truncate strings if the watch was flagged as a string
          if (isStringHintSpecified)
          {
            if (isSimpleString)
            {
              // Simple strings are quoted, so allow for the leading quote
              // and put the closing quote back after truncating
              text = (text.Length <= truncateLength + 1 ? text : text.Substring(0, truncateLength + 1) + Protection.Decode("Gw.."));
            }
            else
            {
              // A limit of 0 leaves an empty string.
              text = (text.Length <= truncateLength ? text : text.Substring(0, truncateLength));
            }
          }
        }

        // Map the choice hint results
        if (valueTrue != null && text != Protection.Decode("ODg4"))
        {
          // Only these two exact results are mapped. Any other text passes through unchanged.
          if (text == Protection.Decode("Kg..") || text == Protection.Decode("KQ.."))
          {
            text = (text == Protection.Decode("KQ..") ? valueFalse : valueTrue);
          }
        }

        // Store the value for reuse
        if (!this.cache.ContainsKey(cacheKey))
        {
          this.cache.Add(cacheKey, text);
        }
      }

      return text;
    }

    // Evaluate the evaluation expression parameters
    private string MapParameter(Match match)
    {
      string eval = match.Groups[1].Value;
      if (eval == Protection.Decode("WA..")) this.hasThis = true;

      // Handle mappings
      if (eval == Protection.Decode("WA..")) return Protection.Decode("I Q..") + this.objectExpression + Protection.Decode("Ig..");
      if (eval == Protection.Decode("Z 25lZWltaw..")) return Protection.Decode("Z25lZWltaw..");
      if (eval == Protection.Decode("Z25lZQ..")) return Protection.Decode("Z25lZQ..");
      if (eval == Protection.Decode("R 2ht YWJnYA..")) return Protection.Decode("R2htYWJnYA..");
      if (eval == Protection.Decode("b2h iXQ..")) return Protection.Decode("b2 hiXQ..");
      if (eval == Protection.Decode("W2 hoZQ..")) return Protection.Decode("W2h oZQ..");
	    if (eval == Protection.Decode("Ymdt")) return Protection.Decode("Ymdt");
	    if (eval == Protection.Decode("bGFoa20.")) return Protection.Decode("bGFoa20.");
	    if (eval == Protection.Decode("XGFaa w.."))	return Protection.Decode("XGF a aw..");

      return this.objectExpression + Protection.Decode("Jw..") + eval;
    }

    private bool hasThis = false;
  }
}
