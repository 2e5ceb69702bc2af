using System;
using System.Runtime.InteropServices;

namespace IxreLix
{
	/// <summary>
	/// The Guid is the interface's COM identity. Changing it makes this a different interface to
	/// COM.
	/// </summary>
	[Guid("39B0D92A-35BD-409F-8D72-F739CBD8398B")]
	public interface IInlineWatchEnsurePackage
	{
		int GetSomething();
	}
}
