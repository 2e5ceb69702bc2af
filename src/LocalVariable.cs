/*
 * Data holders: a local's name, shown flag and line, and a function's start and end lines with a
 * string-keyed table of LocalVariable entries.
 */
using System.Collections.Generic;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text;

namespace IxreLix
{
	internal class LocalVariable
	{
		public string Name;

		public bool IsShown;

		public int Line;
	}

	internal class FunctionRange
	{
		public int StartLine;

		public int EndLine;

		public Dictionary<string, LocalVariable> Locals = new Dictionary<string, LocalVariable>();
	}
}
