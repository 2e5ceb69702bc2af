/*
 * Records one watch expression's outcome. The constructor sets identifierName to the first capture
 * group of a pattern, or to an empty string when the pattern doesn't match. The other public
 * fields are left for callers to fill, and documentPositions starts as null.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Collections.Generic;

namespace IxreLix {
  internal class WatchResult {
    public WatchResult(string expression)  {
      var identifier = identifier_for_expression_r.Match(expression);
      if (identifier.Success)
        identifierName = identifier.Groups[1].Value;
      else
        identifierName = "";
    }
    public string identifierName;
    public DateTime timestamp;
    public HashSet<int> documentPositions;
    public int exceptions;
    public bool hadPointerException;
    public bool hadStringException;
    public string value ="";
    public string fieldValue ="";
    public string type="";
    static System.Text.RegularExpressions.Regex identifier_for_expression_r = new System.Text.RegularExpressions.Regex(Protection.Decode("ISc kO C JVWw.."));
  }
}
