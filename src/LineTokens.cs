/*
 * Splits one text-buffer line into a flat token list for ExpressionScanner. Each classifier span
 * becomes a token with a normalized class, and nonblank text between spans becomes a gap token of
 * its own. GetToken hands out a token with its successor, and gives null for the last token's
 * successor, which the scanner takes as end of line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Microsoft.VisualStudio.Text.Classification;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.Text;

namespace IxreLix
{
	class LineTokens
	{
		/// <summary>
		/// Set once construction ends; GetToken compares with it to find the last token.
		/// </summary>
		public int Count;

		private List<ClassifiedToken> tokens = new List<ClassifiedToken>();

		public LineTokens(ITextSnapshotLine line, IClassifier classifier, string contentType)
		{
			string line_text = line.Extent.GetText();
			SnapshotSpan line_span = line.Extent;

			IList<ClassificationSpan> spans = classifier.GetClassificationSpans(line_span);

			for (int i = 0; i < spans.Count; ++i)
			{
				ClassifiedToken token = new ClassifiedToken();

				ClassificationSpan span = spans[i];

				token.text = span.Span.GetText();
				token.classification = NormalizeClassification(span.ClassificationType.Classification);

				token.start = span.Span.Start;
				token.end = span.Span.End;

				// In plain text, .js and .ts spans are treated as identifiers.
				if (contentType == "plaintext") {
					if (token.text == ".js" || token.text == ".ts") {
						token.classification = "identifier";
					}
				}

				tokens.Add(token);

				int line_start = line_span.Start.Position;
				// After the last span the gap runs to the end of the line, so trailing
				// unclassified text is kept too.
				int next_start = (i == (spans.Count - 1))
					? (line_text.Length + line_start)
					: spans[i + 1].Span.Start.Position;
				int span_end = token.end.Position;

				// Adjacent spans and a gap of exactly one space add nothing; any other gap is
				// trimmed and starts after its leading blanks, e.g. "  (  " gives "(" two
				// characters past the span.
				if (next_start != span_end && (next_start != span_end + 1 || line_text[span_end - line_start] != ' '))
				{
					string gapText = line_text.Substring(span_end - line_start, next_start - span_end);
					string trimmed = gapText.TrimStart();
					int leadingBlanks = gapText.Length - trimmed.Length;
					gapText = trimmed;
					trimmed = gapText.TrimEnd();

					int trailingBlanks = gapText.Length - trimmed.Length;
					gapText = trimmed;
					if (gapText != "")
					{
						ClassifiedToken gapToken = new ClassifiedToken();
						gapToken.text = gapText;
						gapToken.start = token.end.Add(leadingBlanks);
						gapToken.end = gapToken.start.Add(gapText.Length);

						// Only these gap texts count as operators; all others get an empty class,
						// which ExpressionScanner treats as unknown.
						if (gapText == "(" || gapText == ")" || gapText == "[]" || gapText == "[" || gapText.StartsWith("<=>"))
						{
							gapToken.classification = "operator";
						}
						else
						{
							gapToken.classification = "";
						}
						tokens.Add(gapToken);
					}
				}
			}
			Count = tokens.Count;
		}

		public void GetToken(int i, out SnapshotPoint start, out SnapshotPoint end, out string token, out string className, out string nextToken, out string nextClassName)
		{
			ClassifiedToken entry = tokens[i];
			token = entry.text;
			className = entry.classification;
			start = entry.start;
			end = entry.end;

			if (i == (Count - 1))
			{
				nextToken = null;
				nextClassName = null;
			}
			else
			{
				ClassifiedToken next = tokens[i + 1];

				nextToken = next.text;
				nextClassName = next.classification;
			}
		}

		private string NormalizeClassification(string cls)
		{
			cls = cls.ToLower();

			// The c wrapping makes whole names match: "operator" gives "coperatorc" and matches,
			// "operators" does not; a class such as "mint" matches classPattern and counts as
			// identifier.
			string key = "c" + cls + "c";

			if (classPattern.Match(key).Success)
			{
				return "identifier";
			}

			if (key.Contains("coperatorc"))
			{
				return "operator";
			}

			if (key.Contains("cnumberc"))
			{
				return "number";
			}

			return cls;
		}

		static Dictionary<int, string> lineCache = new Dictionary<int, string>();
		static Dictionary<int, string> classCache = new Dictionary<int, string>();

		public SnapshotPoint GetStart(int i)
		{
			return tokens[i].start;
		}

		static Regex classPattern = new Regex("c(s)?M(bin|bool|char|unspecified|int|short|oct|hex|dec|float|var|rat|real|r8|r4|i8|i4|i1|u8|u4|u2|u1|byte|word|sbyte|sword)(u|l|lf)?c", RegexOptions.IgnoreCase);
	}
}
