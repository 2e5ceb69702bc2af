using System.Drawing;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Debugger.Interop;
using Xunit;

namespace IxreLix.Tests
{
	/// <summary>
	/// Evaluating an expression and the text that shows its value.
	/// </summary>
	public class EvaluationTests
	{
		// The type names the value formatting treats as floating point, as the code spells them.
		static readonly string DoubleType = Protection.Decode("X2VoWm0.");
		static readonly string Ellipsis = Protection.Decode("Jycn");

		/// <summary>
		/// Each call builds a fresh context, so a test that adds a variable changes only its own
		/// copy. "empty" has an empty value, which the theory below expects not to evaluate.
		/// </summary>
		static ExpressionContext Context()
		{
			var context = new ExpressionContext();
			var point = new Variable("Point", "{Point}");
			point.Members["x"] = new Variable("int", "3");
			context.Variables["pt"] = point;
			context.Variables["ratio"] = new Variable(DoubleType, "0.333333333333");
			context.Variables["empty"] = new Variable("string", "");
			return context;
		}

		[Fact]
		public void EvaluatesAndShowsAValue()
		{
			IDebugProperty2 property = null;
			DEBUG_PROPERTY_INFO[] info = null;
			Assert.True(Helpers.Evaluate(Context(), "ratio", ref property, ref info));
			string value = info[0].bstrValue, fullValue = value;
			// A plain double is no raw string, so GetRawString returns false and the value stays
			// as the evaluator gave it.
			Assert.False(Helpers.GetRawString(property, info, ref value, ref fullValue));
			// Three decimals cut "0.333333333333" to "0.333".
			value = Helpers.FormatValue(value, info[0].bstrType, true, 3);
			Assert.Equal("0.333", ValueTagger.GetDisplayText(value, info[0].bstrType));
		}

		[Theory]
		[InlineData("pt.x", true)]
		[InlineData("missing", false)]
		[InlineData("pt.", false)]
		[InlineData("empty", false)]
		public void EvaluationNeedsAParsedExpressionWithAValue(string expression, bool evaluated)
		{
			IDebugProperty2 property = null;
			DEBUG_PROPERTY_INFO[] info = null;
			Assert.Equal(evaluated, Helpers.Evaluate(Context(), expression, ref property, ref info));
		}

		[Fact]
		public void ARawStringGivesItsCharactersEscapedAndInFull()
		{
			var context = Context();
			context.Variables["s"] = new Variable("char*", "0x0040a000") { RawString = "a\"b\nc", Attributes = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING };
			IDebugProperty2 property = null;
			DEBUG_PROPERTY_INFO[] info = null;
			Assert.True(Helpers.Evaluate(context, "s", ref property, ref info));
			string value = info[0].bstrValue, fullValue = value;
			Assert.True(Helpers.GetRawString(property, info, ref value, ref fullValue));
			Assert.True(Utility.IsCDebugPropertyString(info));
			Assert.Equal(Helpers.ToLiteral("a\"b\nc"), value);
			// The literal escapes the newline, so the short value stays on one line.
			Assert.DoesNotContain("\n", value);
			// The full value is the text itself after a prefix that gives its length.
			Assert.EndsWith("a\"b\nc", fullValue);
			Assert.Contains("5", fullValue.Substring(0, fullValue.Length - 5));
		}

		[Fact]
		public void AVeryLongRawStringKeepsItsStartAndEnd()
		{
			var text = new string('a', 100000) + new string('b', 30000) + new string('c', 50);
			var context = Context();
			context.Variables["s"] = new Variable("string", "\"aaa...\"") { RawString = text, Attributes = enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING };
			IDebugProperty2 property = null;
			DEBUG_PROPERTY_INFO[] info = null;
			Helpers.Evaluate(context, "s", ref property, ref info);
			string value = "", fullValue = "";
			Assert.True(Helpers.GetRawString(property, info, ref value, ref fullValue));
			// The first 100000 characters (a prefix, then the a's) and the last 50 stay; between
			// them stands how many were left out.
			var head = fullValue.Substring(0, 100000);
			// The a's run past the 100000th character, so trimming them from the head leaves just
			// the prefix.
			var prefixLength = head.TrimEnd('a').Length;
			Assert.Equal(new string('c', 50), fullValue.Substring(fullValue.Length - 50));
			// With a prefix of p characters, p + 130050 - 100000 - 50 = p + 30000 are left out:
			// the a's pushed out of the head, and every b.
			Assert.Contains((prefixLength + text.Length - 100000 - 50).ToString(), fullValue.Substring(100000, fullValue.Length - 100050));
			Assert.Contains(text.Length.ToString(), head.Substring(0, prefixLength));
		}

		[Theory]
		[InlineData("3.14159", true, "3.14")]
		[InlineData("3.14159", false, "3.14159")]
		[InlineData("2.5E-05", true, "0.00")]
		[InlineData("2.5E+20", true, "2.5E+20")]
		public void DecimalsAreLimitedOnlyWhenAskedAndNotForLargeExponents(string value, bool limit, string shown)
		{
			Assert.Equal(shown, Helpers.FormatValue(value, DoubleType, limit, 2));
			// A type not treated as floating point is never changed, whatever the limit.
			Assert.Equal(value, Helpers.FormatValue(value, "int", limit, 2));
		}

		[Fact]
		public void TheDisplayTextKeepsToTheMaximumWidth()
		{
			var maxWidth = Settings.maxWidth;
			try
			{
				Settings.maxWidth = 20;
				// Trailing zeros go by the text, not the type: "3.140000" shows as "3.14" even as
				// an int.
				Assert.Equal("3.14", ValueTagger.GetDisplayText("3.140000", "int"));
				// Twenty-three digits at width 20: the first 20 stay, then the marker.
				Assert.Equal("12345678901234567890" + Ellipsis, ValueTagger.GetDisplayText("12345678901234567890123", "int"));
				// A number's suffix stays, and so do both ends of other text: the width less two,
				// then the marker.
				var withSuffix = ValueTagger.GetDisplayText("12345678901234567890123UL", "int");
				Assert.EndsWith("UL", withSuffix);
				Assert.Equal(18, withSuffix.Replace(Ellipsis, "").Length);
				// Nine characters from each end make the eighteen.
				Assert.Equal("{x=1 y=2 " + Ellipsis + " v=5 u=6}", ValueTagger.GetDisplayText("{x=1 y=2 z=3 w=4 v=5 u=6}", "Point"));
				Settings.maxWidth = 30;
				// At width 30 the 25 characters fit, so nothing is cut.
				Assert.Equal("{x=1 y=2 z=3 w=4 v=5 u=6}", ValueTagger.GetDisplayText("{x=1 y=2 z=3 w=4 v=5 u=6}", "Point"));
			}
			finally
			{
				// maxWidth is static and shared with other tests, so it is put back even when an
				// assertion fails.
				Settings.maxWidth = maxWidth;
			}
		}

		[Fact]
		public void APathTooWideIsShortenedFolderByFolder()
		{
			using (var bitmap = new Bitmap(1, 1))
			using (var graphics = Graphics.FromImage(bitmap))
			using (var font = new Font(FontFamily.GenericSansSerif, 10))
			{
				// On another thread, a loop that never ends fails the ten-second wait instead of
				// hanging the run. Width 1 fits no form, so every middle folder goes and only the
				// root and file name stay.
				var shortened = Task.Run(() => Utility.LimitText(@"C:\Projects\Library\Source\Main.cs", 1, graphics, font));
				Assert.True(shortened.Wait(10000));
				Assert.Equal(@"C:\....\Main.cs", shortened.Result);
			}
		}
	}
}
