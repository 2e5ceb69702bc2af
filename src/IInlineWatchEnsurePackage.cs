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

	/// <summary>
	/// Service id under which the package proffers InlineWatchEnsurePackageService.
	/// </summary>
	[Guid("6D2A381F-246C-4542-ABD7-5637020932E1")]
	public interface SID_InlineWatchEnsurePackageService
	{
	}
}
