/*
 * P/Invoke declarations for InlineWatchParsers.dll, all cdecl, with strings passed as UTF-16.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace IxreLix
{
	class NativeParsers
    {
        [DllImport("InlineWatchParsers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern System.IntPtr parse_c([MarshalAs(UnmanagedType.LPWStr)] string code);

        [DllImport("InlineWatchParsers.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void parser_clear();

        /// <summary>
        /// Returns a native UTF-16 string that the caller copies and then releases with
        /// free_string, as FunctionStructure does.
        /// </summary>
        [DllImport("InlineWatchParsers.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern System.IntPtr replace([MarshalAs(UnmanagedType.LPWStr)] string str, [MarshalAs(UnmanagedType.LPWStr)] string from, [MarshalAs(UnmanagedType.LPWStr)] string to);

		[DllImport("InlineWatchParsers.dll", CallingConvention = CallingConvention.Cdecl)]
		public static extern System.IntPtr free_string(System.IntPtr str);
	}
}
