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

      string expectedText = this.format.Replace(zzd4z.zz1af4zz("VWc."), zzd4z.zz1af4zz("Aw.."));
      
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
            evaluation = quoteRegex.Replace(evaluation, zzd4z.zz1af4zz("K XEdKg.."));
          }

          // Remove any leading/trailing quotes that are visible to the user
          if (evaluation.Length > 1 && evaluation.StartsWith(zzd4z.zz1af4zz("Gw..")) && evaluation.EndsWith(zzd4z.zz1af4zz("Gw..")))
          {
            evaluation = evaluation.Substring(1, evaluation.Length - 2)
                .Replace(zzd4z.zz1af4zz("VRs."), zzd4z.zz1af4zz("G w..")) 
                .Replace(zzd4z.zz1af4zz("VVU."), zzd4z.zz1af4zz("VQ.."));
          }

          // HACK: Somewhere along the way things are being unescaped twice, or things
          // have already been unescaped at the point they are passed through here
          evaluation = evaluation.Replace(zzd4z.zz1af4zz("dA.."), zzd4z.zz1af4zz("VXQ.")).Replace(zzd4z.zz1af4zz("d g.."), zzd4z.zz1af4zz("VXY."));

          // Replace all matches with the evaluation
          Regex exactExpression = new Regex(zzd4z.zz1af4zz("ITg1GlVV IlV0") + Regex.Escape(expression) + zzd4z.zz1af4zz("ITg1GlVVIlV2"));
          // Regex.Escape makes characters in the expression match literally rather than as pattern
          // syntax.
          expectedText = exactExpression.Replace(expectedText, evaluation.Replace(zzd4z.zz1af4zz("HQ.."), zzd4z.zz1af4zz("HR0.")));
        }

        // Loop until nothing is changed
        if (expectedText == previousText)
        {
          break;
        }
      }

      // HACK: Somewhere along the way things are being unescaped twice, or things
      // have already been unescaped at the point they are passed through here
      return expectedText.Replace(zzd4z.zz1af4zz("V XQ."), zzd4z.zz1af4zz("dA..")).Replace(zzd4z.zz1af4zz("V XY."), zzd4z.zz1af4zz("dg.."));
    }

    /// <summary>
    /// Group 1 of a match is the expression passed to EvaluateExpression.
    /// </summary>
    private static Regex placeholderRegex = new Regex(zzd4z.zz1af4zz("ITg1GlVV IlV0IVRXd HZWJCI hODUaVVUiVXY."));

    private static Regex parameterRegex = new Regex(zzd4z.zz1af4zz("ITg1Gi V 1VSd1Jjd1MzN1GyJV WyFUWiZzWF ZUWiZzKSYy WFYj Il VbITgaMzMi"), RegexOptions.IgnoreCase);

    private static Regex stringHintRegex = new Regex(zzd4z.zz1af4zz("JVVsI1Un IVQpJjJWJCJfHQ.."), RegexOptions.IgnoreCase);

    private static Regex numberHintRegex = new Regex(zzd4z.zz1af4zz("JVVsIyFUKS YyViQicR0."), RegexOptions.IgnoreCase);

    private static Regex truncateHintRegex = new Regex(zzd4z.zz1af4zz("JV VsIyFUKSYyV iQiHQ.."), RegexOptions.IgnoreCase);

    private static Regex choiceHintRegex = new Regex(zzd4z.zz1af4zz("V1 VsIyFU VzhWJDgiVWwjVThVbCMb IVRXG1YjOCIbVWwj M1VsIxshVFcbViM4IhtVbCMd"));

    private static Regex cleanupRegex = new Regex(zzd4z.zz1af4zz("Vylx VCkmMlomX1lW d DEld lVsJA.."));

    private static Regex quoteRegex = new Regex(zzd4z.zz1af4zz("V VspcSE4Myl 0LXZZO CIkIVRaJl8pJjJWJCI."));

    private string EvaluateExpression(IDebugExpressionContext2 expressionContext, string expression)
    {
      string text;
      if (!this.cache.TryGetValue(expression, out text))
      {
        // The key is taken before trimming and hint stripping rewrite the expression, so it
        // matches the raw group text later lookups pass in.
        string cacheKey = expression;
        bool isStringHintSpecified = false;
        bool stringHint = zz15bz.zz164z;
        int stringHintLength = zz15bz.zz165z;
        int truncateLength = 0;
        int numberHint = -1;
        string numberHintFormatString = null;
        string numberHintPaddingChar = null;

        // Starting value kept when evaluation fails. The choice mapping below compares against the
        // same text to skip failed results.
        text = zzd4z.zz1af4zz("ODg4");
        expression = expression.Trim();

        // Hints are stripped in this order, each regex seeing what earlier steps left. Cutting
        // m.Length characters off the end assumes the hint sits at the end.
        Match m = stringHintRegex.Match(expression);
        if (m.Success)
        {
          stringHint = true;
          stringHintLength = int.Parse(m.Groups[1].Value);
          expression = expression.Substring(0, expression.Length - m.Length);
        }

        m = numberHintRegex.Match(expression);
        if (m.Success)
        {
          numberHint = int.Parse(m.Groups[1].Value);
          expression = expression.Substring(0, expression.Length - m.Length) + zzd4z.zz1af4zz("JXE.");
        }

        m = choiceHintRegex.Match(expression);
        if (m.Success)
        {
          expression = zzd4z.zz1af4zz("ISE.") + m.Groups[1].Value + zzd4z.zz1af4zz("I hk4GSoZM x kpIiVd");
          // These hold the two choice texts, not number formatting. Only the choice mapping after
          // evaluation reads them.
          numberHintFormatString = m.Groups[2].Value;
          numberHintPaddingChar = m.Groups[3].Value;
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
        if (zz1efz.zz208z(expressionContext, eval, ref ideProp, ref debugInfo))
        {
          bool isSimpleString = false;
          string defaultText = null;
          zz1efz.zz1f0z rule = zz1efz.zz1f0z.NoRuleFound;

          if (!this.hasThis)
          {
            rule = zz1efz.zz207z(eval, debugInfo[0].bstrType, "", expressionContext, ref text, false, ref defaultText);
          }

          if (rule == zz1efz.zz1f0z.BlankRuleFound)
          {
            // Empty it and carry on
            text = "";
          }
          else if (rule == zz1efz.zz1f0z.NoRuleFound)
          {
            // Use the value
            text = debugInfo[0].bstrValue;

            // Tweak obscured/hidden/faked strings
            isSimpleString = zz1efz.zz209z(ideProp, debugInfo, ref text, ref defaultText);

            // Format it nicely
            text = zz1efz.zz164z(text, debugInfo[0].bstrType, stringHint, stringHintLength);

            // Pad numbers
            if (numberHint > 0)
            {
              text = zz1efz.zz203z(text, numberHint);
            }
          }

          // Truncate strings if the watch was flagged as a string
          if (isStringHintSpecified)
          {
            if (isSimpleString)
            {
              // Simple strings are quoted, so allow for the leading quote
              // and put the closing quote back after truncating
              text = (text.Length <= truncateLength + 1 ? text : text.Substring(0, truncateLength + 1) + zzd4z.zz1af4zz("Gw.."));
            }
            else
            {
              // A limit of 0 leaves an empty string.
              text = (text.Length <= truncateLength ? text : text.Substring(0, truncateLength));
            }
          }
        }

        // Map the choice hint results
        if (numberHintFormatString != null && text != zzd4z.zz1af4zz("ODg4"))
        {
          // Only these two exact results are mapped. Any other text passes through unchanged.
          if (text == zzd4z.zz1af4zz("Kg..") || text == zzd4z.zz1af4zz("KQ.."))
          {
            text = (text == zzd4z.zz1af4zz("KQ..") ? numberHintPaddingChar : numberHintFormatString);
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
      if (eval == zzd4z.zz1af4zz("WA..")) this.hasThis = true;

      // Handle mappings
      if (eval == zzd4z.zz1af4zz("WA..")) return zzd4z.zz1af4zz("I Q..") + this.objectExpression + zzd4z.zz1af4zz("Ig..");
      if (eval == zzd4z.zz1af4zz("Z 25lZWltaw..")) return zzd4z.zz1af4zz("Z25lZWltaw..");
      if (eval == zzd4z.zz1af4zz("Z25lZQ..")) return zzd4z.zz1af4zz("Z25lZQ..");
      if (eval == zzd4z.zz1af4zz("R 2ht YWJnYA..")) return zzd4z.zz1af4zz("R2htYWJnYA..");
      if (eval == zzd4z.zz1af4zz("b2h iXQ..")) return zzd4z.zz1af4zz("b2 hiXQ..");
      if (eval == zzd4z.zz1af4zz("W2 hoZQ..")) return zzd4z.zz1af4zz("W2h oZQ..");
	    if (eval == zzd4z.zz1af4zz("Ymdt")) return zzd4z.zz1af4zz("Ymdt");
	    if (eval == zzd4z.zz1af4zz("bGFoa20.")) return zzd4z.zz1af4zz("bGFoa20.");
	    if (eval == zzd4z.zz1af4zz("XGFaa w.."))	return zzd4z.zz1af4zz("XGF a aw..");

      return this.objectExpression + zzd4z.zz1af4zz("Jw..") + eval;
    }

    private bool hasThis = false;
  }
}
