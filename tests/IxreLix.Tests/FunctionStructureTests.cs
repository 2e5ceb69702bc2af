using Xunit;

namespace IxreLix.Tests
{
	public class FunctionStructureTests
	{
		[Fact]
		public void CSharpMethodStartsAtItsName()
		{
			var code = "namespace N\n{\n  class C\n  {\n    void A()\n    {\n      if (x) { }\n    }\n    int B(int y) { return y; }\n  }\n}\n";
			var structure = new FunctionStructure("CSharp", code, "C.cs");
			var range = structure.FindFunction(7, 11);
			Assert.Equal(5, range.StartLine);
			Assert.Equal(8, range.EndLine);
		}
	}
}
