/*
 * Parses C# or C/C++ source with the native parser into function line ranges, then maps a line
 * number to its function. C# text first goes through string substitutions; plain text yields no
 * ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Text.Classification;
using System.Runtime.InteropServices;

namespace IxreLix
{
    class FunctionStructure
    {
        public FunctionStructure(string contentType, string code, string pathname)
		{
				Logger.Write(string.Format("Inline watch: recomputing structure for '{0}'", pathname));

				System.IntPtr parsed = System.IntPtr.Zero;

				if (contentType == "CSharp")
				{
					List<List<string>> replacements = Settings.FilterRows(Settings.substitutions, 2, 0);

					replacements.Add(new List<string> { "$Invoke(", "" });
					replacements.Add(new List<string> { "$(", "" });
					replacements.Add(new List<string> { "$OrigObjsOrError", "" });
					replacements.Add(new List<string> { "lambda", "" });
					replacements.Add(new List<string> { "lambda", "" });

					// Each pair replaces its first item with its second through the native call;
					// the returned buffer is copied to a managed string, then freed. Pairs with an
					// empty first item are skipped.
					foreach (List<string> pair in replacements)
					{
						if (pair[0] != "")
						{
							System.IntPtr replaced = NativeParsers.replace(code, pair[0], pair[1]);
							code = Marshal.PtrToStringUni(replaced);
							NativeParsers.free_string(replaced);
						}
					}

					parsed = NativeParsers.parse_c(code);
				}
				else if (contentType == "C/C++")
				{
					parsed = NativeParsers.parse_c(code);
				}
				else if (contentType != "plaintext")
				{
					Logger.Write(string.Format("Invalid content type: {0}", contentType));
				}

				if (parsed != System.IntPtr.Zero)
				{
					int[] values = new int[1];

					// The native result is an int count followed by that many start lines; both
					// are copied out before parser_clear.
					Marshal.Copy(parsed, values, 0, 1);

					int count = values[0];

					values = new int[count];
					Marshal.Copy(parsed + Marshal.SizeOf(typeof(int)), values, 0, count);

					NativeParsers.parser_clear();

					// Each start closes the previous range at the line before it, e.g. starts 10
					// and 25 give 10 to 24, then 25 with EndLine -1.
					foreach (int start in values)
					{
						if (functions.Count > 0)
							functions.Last().EndLine = start - 1;
						FunctionRange range = new FunctionRange();
						range.StartLine = start;
						range.EndLine = -1;
						functions.Add(range);
					}
				}
		}

		public FunctionRange FindFunction(int lineNumber, int numLines)
		{
			if (functions.Count == 0)
			{
				FunctionRange around = new FunctionRange();

				around.StartLine = Math.Max(1, lineNumber - 40);
				around.EndLine = Math.Min(numLines, lineNumber + 40);
				around.Locals = new Dictionary<string, LocalVariable>();
				return around;
			}

			// Returns the last range starting at or before the line, or the first range if the
			// line precedes them all. EndLine is not checked, and the stored object is returned,
			// so changes to its Locals persist.
			FunctionRange found = functions[0];
			foreach (FunctionRange range in functions)
			{
				if (range.StartLine > lineNumber)
				{
					return found;
				}
				found = range;
			}
			return found;
		}

		private List<FunctionRange> functions = new List<FunctionRange>();
    }
}
