using System.Collections.Generic;
using Xunit;

namespace IxreLix.Tests
{
	/// <summary>
	/// Display rules per type, looked up in Settings and applied by Helpers.ApplyRule through
	/// FormatStringEvaluator.
	/// </summary>
	public class DisplayRuleTests
	{
		static readonly string Unknown = Protection.Decode("ODg4");

		public DisplayRuleTests()
		{
			TestSupport.EnsurePackage();
			Settings.SetFormats(new List<List<string>>
			{
				new List<string> { "Point", "({x}, {y})", "x is {x}, y is {y}" },
				new List<string> { "List", "{Count} items" },
				new List<string> { "Hidden", "" },
				new List<string> { "Broken" },
			});
			Settings.SetAccessors(new List<List<string>> { new List<string> { "Point", "Length", "{x}+{y}" } });
		}

		static ExpressionContext Context()
		{
			var context = new ExpressionContext();
			var point = new Variable("Point", "{Point}");
			point.Members["x"] = new Variable("int", "3");
			point.Members["y"] = new Variable("int", "4");
			context.Variables["pt"] = point;
			context.Variables["pp"] = new Variable("Point *", "0x00123456") { Target = point };
			var list = new Variable("List<int>", "Count = 2");
			list.Members["Count"] = new Variable("int", "2");
			context.Variables["list"] = list;
			return context;
		}

		[Fact]
		public void AFormatRuleShowsTheValueAndTheFullValue()
		{
			string value = "{Point}", fullValue = value;
			Assert.Equal(Helpers.RuleResult.RuleFound, Helpers.ApplyRule("pt", "Point", "", Context(), ref value, true, ref fullValue));
			Assert.Equal("(3, 4)", value);
			Assert.Equal("x is 3, y is 4", fullValue);
		}

		[Fact]
		public void AGenericTypeFallsBackToTheRuleOfItsName()
		{
			Assert.Equal("{Count} items", Settings.GetFormat("List<int>", false));
			Assert.Null(Settings.GetFormat("List<int>", true));
			Assert.Null(Settings.GetFormat("<int>", false));
			Assert.Equal("{x}+{y}", Settings.GetAccessor("Point<float>", "Length"));
			Assert.Null(Settings.GetAccessor("Point", "Width"));
			Assert.True(Settings.IsAccessor("Length"));
			string value = "Count = 2", fullValue = value;
			Assert.Equal(Helpers.RuleResult.RuleFound, Helpers.ApplyRule("list", "List<int>", "", Context(), ref value, true, ref fullValue));
			Assert.Equal("2 items", value);
			Assert.Equal(value, fullValue);
		}

		[Fact]
		public void APointerIsDereferencedForTheRuleOfItsType()
		{
			var context = Context();
			string value = "0x00123456", fullValue = value;
			Assert.Equal(Helpers.RuleResult.RuleFound, Helpers.ApplyRule("pp", "Point *", "", context, ref value, false, ref fullValue));
			Assert.Equal("(3, 4)", value);
		}

		[Fact]
		public void AnAccessorRuleGivesTheAccessorsValue()
		{
			string value = "", fullValue = "";
			Assert.Equal(Helpers.RuleResult.RuleFound, Helpers.ApplyRule("pt", "Point", "Length", Context(), ref value, true, ref fullValue));
			Assert.Equal("3+4", value);
			Assert.Equal("3+4", fullValue);
		}

		[Theory]
		[InlineData("Hidden", (int)Helpers.RuleResult.BlankRuleFound, "")]
		[InlineData("Broken", (int)Helpers.RuleResult.BlankRuleFound, "")]
		[InlineData("Other", (int)Helpers.RuleResult.RuleNotFound, "{Other}")]
		public void ABlankRuleHidesTheValueAndNoRuleLeavesIt(string type, int result, string shown)
		{
			string value = "{Other}", fullValue = value;
			Assert.Equal((Helpers.RuleResult)result, Helpers.ApplyRule("pt", type, "", Context(), ref value, true, ref fullValue));
			Assert.Equal(shown, value);
		}

		[Fact]
		public void FormatStringEvaluatorQualifiesNamesAndMarksWhatFails()
		{
			var context = Context();
			var evaluator = new FormatStringEvaluator();
			Assert.Equal("3/" + Unknown, evaluator.Format("pt", "{x}/{z}", context));
			Assert.Equal(new[] { "pt.x", "pt.z" }, context.Parsed.ToArray());
			// The object's own name stands for the object: no rule is looked up for it, and the
			// debugger's value is shown.
			Assert.Equal("[{Point}]", new FormatStringEvaluator().Format("pt", "[{" + Protection.Decode("WA..") + "}]", context));
		}

		[Fact]
		public void NewRulesReplaceTheOldOnes()
		{
			Settings.SetFormats(new List<List<string>> { new List<string> { "Other", "{x}" } });
			Assert.Null(Settings.GetFormat("Point", false));
			Assert.Equal("{x}", Settings.GetFormat("Other", false));
		}
	}
}
