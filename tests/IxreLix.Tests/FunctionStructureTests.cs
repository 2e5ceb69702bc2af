using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace IxreLix.Tests
{
	/// <summary>
	/// The range of the current function, from FunctionStructure and the native parser.
	/// </summary>
	public class FunctionStructureTests
	{
		/// <summary>
		/// The start line of every function, found as the tagger asks: the range of each line.
		/// </summary>
		static int[] Starts(string contentType, string code)
		{
			var structure = new FunctionStructure(contentType, code, "file");
			// A trailing newline adds an empty last line to the count.
			int lineCount = code.Split('\n').Length;
			// Distinct keeps each start once, in line order, so functions are listed top to
			// bottom.
			return Enumerable.Range(1, lineCount).Select(line => structure.FindFunction(line, lineCount).StartLine).Distinct().ToArray();
		}

		[Fact]
		public void CSharpMethodStartsAtItsNameAndEndsBeforeTheNext()
		{
			var code = "namespace N\n{\n  class C\n  {\n    void A()\n    {\n      if (x) { }\n    }\n    int B(int y) { return y; }\n"
				+ "    T M<T>() where T : struct { return default(T); }\n    T N<T>() where T : class { return null; }\n  }\n}\n";
			var structure = new FunctionStructure("CSharp", code, "C.cs");
			var range = structure.FindFunction(7, 14);
			Assert.Equal(5, range.StartLine);
			Assert.Equal(8, range.EndLine);
			Assert.Equal(9, structure.FindFunction(9, 14).StartLine);
			Assert.Equal(10, structure.FindFunction(10, 14).StartLine);
			Assert.Equal(11, structure.FindFunction(12, 14).StartLine);
			Assert.Equal(-1, structure.FindFunction(12, 14).EndLine);
		}

		[Fact]
		public void CppFreeMemberAndConstructorFunctions()
		{
			var code = string.Join("\n",
				"int free_fn(int a) {",          // 1
				"  return a;",
				"}",
				"int A::f() const",              // 4
				"{",
				"  return 1;",
				"}",
				"A::A(int x)",                   // 8
				"  : m(x), n{2}",
				"{",
				"  m++;",
				"}",
				"void declared_only(int);",
				"template <typename T>",
				"T tmax(T a, T b) { return a; }", // 15
				"bool A::operator==(const A& o) const { return true; }"); // 16
			Assert.Equal(new[] { 1, 4, 8, 15, 16 }, Starts("C/C++", code));
		}

		[Theory]
		[InlineData("CSharp", "void A()\n{\n  if (x) { }\n  for (;;) { }\n  while (y) { }\n  switch (z) { }\n  try { } catch (E e) { }\n  Action f = () => { G(); };\n  { }\n  void Local() { }\n}\nvoid B() { }")]
		[InlineData("C/C++", "void A()\n{\n  if (x) { }\n  for (;;) { }\n  while (y) { }\n  switch (z) { }\n  try { } catch (E& e) { }\n  auto f = [](int v) { return v; };\n  { }\n  struct L { void M() { } };\n}\nvoid B() { }")]
		public void BlocksInsideAFunctionStartNoFunction(string contentType, string code)
		{
			Assert.Equal(new[] { 1, 12 }, Starts(contentType, code));
		}

		[Theory]
		[InlineData("CSharp", "// void X() {\n/* void Y() { */\nvoid A()\n{\n  var s = \"}\";\n  var v = @\"\"\"}\n\";\n  char c = '}';\n}\nvoid B() { }")]
		[InlineData("C/C++", "#define OPEN {\n#if 0\n void A()\n{\n  const char* s = \"}\";\n  char c = '}';\n  // }\n}\nvoid B() { }\n#endif")]
		public void BracesInCommentsStringsAndPreprocessorLinesChangeNothing(string contentType, string code)
		{
			Assert.Equal(new[] { 3, contentType == "CSharp" ? 10 : 9 }, Starts(contentType, code));
		}

		[Fact]
		public void CSharpSubstitutionsApplyBeforeParsing()
		{
			var code = "class C\n{\n  int Value() BODY\n}\n";
			// substitutions is static and shared, so it is restored in the finally.
			var substitutions = Settings.substitutions;
			try
			{
				// Without the substitution there is no function: the window from line 1 is taken.
				Settings.substitutions = new List<List<string>>();
				Assert.Equal(1, new FunctionStructure("CSharp", code, "C.cs").FindFunction(3, 5).StartLine);
				Settings.substitutions = new List<List<string>> { new List<string> { "BODY", "{ return 1; }" } };
				Assert.Equal(3, new FunctionStructure("CSharp", code, "C.cs").FindFunction(3, 5).StartLine);
			}
			finally
			{
				Settings.substitutions = substitutions;
			}
		}

		[Theory]
		[InlineData(20, 1, 60)]
		[InlineData(95, 55, 100)]
		public void PlainTextGivesTheWindowAroundTheLine(int line, int start, int end)
		{
			var code = string.Join("\n", Enumerable.Repeat("void text() { }", 100));
			// Plain text finds no function, only forty lines either side clipped to the file: 20
			// gives 1 to 60, 95 gives 55 to 100.
			var range = new FunctionStructure("plaintext", code, "file.txt").FindFunction(line, 100);
			Assert.Equal(start, range.StartLine);
			Assert.Equal(end, range.EndLine);
		}
	}
}
