using Xunit;
using static IxreLix.Tests.TestSupport;

namespace IxreLix.Tests
{
	/// <summary>
	/// The expressions of a line, from LineTokenizer and ExpressionAccumulator.
	/// </summary>
	public class ExpressionTests
	{
		[Fact]
		public void FindsTheExpressionsOfALine()
		{
			Assert.Equal(new[] { "total", "a.b", "p->q[3]", "x" }, Expressions("int total = a.b + p->q[3] * Count(x);", "CSharp"));
		}

		[Theory]
		[InlineData("a.b.c = d->e->f;", new[] { "a.b.c", "d->e->f" })]
		[InlineData("y = m::n + list[i].Name;", new[] { "y", "m::n", "list[i].Name" })]
		[InlineData("w = arr[i + 1];", new[] { "w", "arr[i+1]" })]
		public void MembersAndIndexesStayInOneExpression(string line, string[] expected)
		{
			Assert.Equal(expected, Expressions(line, "CSharp"));
		}

		[Fact]
		public void ExpressionScannerKeepsAScopeQualifiedName()
		{
			Assert.Equal(new[] { "y", "m::n.o", "k" }, Expressions("y = m::n.o + k;", "CSharp", new ExpressionScanner().NextToken));
		}

		[Theory]
		[InlineData("s = \"a.b\" + t; // c.d", new[] { "s", "t" })]
		[InlineData("return 42 + k;", new[] { "k" })]
		[InlineData("z = this.w;", new[] { "z" })]
		public void StringsCommentsNumbersAndKeywordsAreNoExpressions(string line, string[] expected)
		{
			Assert.Equal(expected, Expressions(line, "CSharp"));
		}

		[Theory]
		[InlineData("v = a.b<c;", new[] { "v", "a.b", "c" })]
		[InlineData("if (a <= b) c = 1;", new[] { "a", "b", "c" })]
		[InlineData("std::vector<int> v = w;", new[] { "std::vector", "v", "w" })]
		public void AComparisonEndsTheExpressionBeforeIt(string line, string[] expected)
		{
			Assert.Equal(expected, Expressions(line, "CSharp"));
		}

		[Fact]
		public void ACallIsLeftOutButAnEmptyCallInCppIsAnAccessor()
		{
			// C# classifies the brackets, so the call ends the expression at its object.
			Assert.Equal(new[] { "n", "list" }, Expressions("n = list.Count();", "CSharp"));
			// C++ leaves "();" unclassified: the accessor form, with the ";" as its overhang.
			Assert.Equal(new[] { "n", "list.Count()|1" }, Expressions("n = list.Count();", "C/C++"));
			Assert.Equal(new[] { "n", "list.Count()" }, Expressions("n = list.Count() + 1;", "C/C++"));
		}
	}
}
