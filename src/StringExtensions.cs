/*
 * Provides a Right extension that keeps at most the last iMaxLength characters of a string.
 */
namespace IxreLix
{
  internal static class StringExtensions
  {
    public static string Right(this string sValue, int iMaxLength)
    {
      // A null input comes back as an empty string.
      if(string.IsNullOrEmpty(sValue)) sValue = string.Empty;
      else if (sValue.Length > iMaxLength)
        sValue = sValue.Substring(sValue.Length - iMaxLength, iMaxLength);

      return sValue;
    }
  }
}
