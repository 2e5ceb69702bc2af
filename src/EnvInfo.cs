using System;
using System.Reflection;

namespace IxreLix
{
	internal static class EnvInfo
	{
		/// <summary>
		/// The environment part of a crash report. It reads static state only, so it works before
		/// the package is loaded.
		/// </summary>
		public static string GetErrorDescSuffix()
		{
			var assembly = typeof(EnvInfo).Assembly;
			var version = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyInformationalVersionAttribute));
			return "Version: " + (version != null ? version.InformationalVersion : assembly.GetName().Version.ToString()) + "\r\n"
				+ "Licence: " + Settings.licenseDescription + "\r\n"
				+ "OS: " + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? " (64-bit)" : "") + "\r\n"
				+ "Runtime: " + Environment.Version + (Environment.Is64BitProcess ? " (64-bit process)" : "") + "\r\n";
		}
	}
}
