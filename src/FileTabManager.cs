namespace IxreLix
{
	internal static class FileTabManager
	{
		/// <summary>
		/// Set when the first editor registers its display with the package. Until then the value
		/// boxes ignore mouse moves.
		/// </summary>
		public static bool first_file_has_been_restored = false;
	}
}
