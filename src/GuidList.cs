/*
 * Holds the package GUID as a string constant.
 */
namespace IxreLix
{
	internal static class GuidList
	{
		public const string PackageGuidString = "a8ea61cd-3290-4461-a7b3-81276409ec15";
	}
}
