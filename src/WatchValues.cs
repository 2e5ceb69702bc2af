/*
 * Data holders for a watch's value, formatted value and type. WatchExpression takes its RootName
 * from the leading word characters, e.g. "cells[i]" gives "cells", while an expression such as
 * "(x)" gives an empty name.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace IxreLix
{
	internal class WatchValue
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

	internal class WatchExpression
	{
		public string RootName;

		public DateTime LastUpdate;

		public HashSet<int> Lines;

		public int Generation;

		public bool IsPending;

		public bool IsFailed;

		public string value = "";

		public string formattedValue = "";

		public string type = "";

		public WatchExpression(string expression)
		{
			Match match = rootPattern.Match(expression);
			if (match.Success)
			{
				RootName = match.Groups[1].Value;
				return;
			}
			RootName = "";
		}

		private static Regex rootPattern = new Regex(@"^(\w+)");
	}
}
