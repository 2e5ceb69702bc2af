/*
 * Static helpers for a Visual Studio debugger extension. They reformat debugger value and type
 * strings with regexes built from decoded patterns, and apply per-type rules from Settings through
 * FormatStringEvaluator. They evaluate expressions synchronously against a debug engine and
 * extract raw strings from debug properties. They also show WinForms dialogs owned by the Visual
 * Studio shell. SetDte stores the automation object that the dialog helpers and GetDte depend on,
 * and EvalFlags is shared state read by every Evaluate call.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Debugger.Interop;
namespace IxreLix
{
	internal class Helpers
	{
		
		internal static Regex ValueRegex = new Regex(Protection.Decode("V1QmJFY4 VCkm MlY jVCclVjhUKSYy ViQhVF 4,VlQmJFY 4VCkmMlYkIjgd"));
		internal static Regex PrefixRegex = new Regex(Protection.Decode("VyEpVHF RVlQpJjJaJl8 6 Jj 9 Wd DE l K i92IlVsJA.."));
		internal static Regex StarsRegex = new Regex(Protection.Decode("VSMkHQ.."));
		internal static Regex FloatRegex = new Regex(Protection.Decode("VyEp VHFR ViIhVCk mMl omX1YkIh0."));
		
		/// <summary>
		/// Win32 edit-control message that sets tab stops; with the SendMessage overload below,
		/// lParam carries the tab-stop array.
		/// </summary>
		internal const int EM_SETTABSTOPS = 0xCB;
		
		[DllImport("user32.dll", SetLastError = true)] 
    [return: MarshalAs(UnmanagedType.Bool)] 
		private static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);
		
		[DllImport("User32.dll", CharSet = CharSet.Auto)]
    public static extern IntPtr SendMessage(IntPtr h, int msg, int wParam, int[] lParam);
		
		[DllImport("user32.dll")]
    public static extern bool MapDialogRect(IntPtr hDlg, ref RECT lpRect);
		
		
		/// <summary>
		/// Stays null until SetDte is called; ShowModal and ShowModeless then fall back to unowned
		/// dialogs.
		/// </summary>
		private static EnvDTE80.DTE2 Dte = null;
		internal static void SetDte(EnvDTE80.DTE2 dte)
		{
			Dte = dte;
		}
		internal static EnvDTE80.DTE2 GetDte()
		{
			// The package's LateInit runs on every call before the stored DTE is returned.
			IxreLixPackage.Instance.LateInit();
			return Dte;
		}
		
		
		/// <summary>
		/// Fills a 79-pixel-wide strip from x=0 and a 1-pixel line at x=79, both reaching the clip
		/// rectangle's bottom; the brushes are disposed after painting.
		/// </summary>
		internal static void PaintPanelBackground(Object sender, PaintEventArgs e)
		{
			Brush backBrush = new SolidBrush(System.Drawing.Color.FromArgb(236, 233, 216));
			Brush gridBrush = new SolidBrush(System.Drawing.Color.FromArgb(212, 205, 166));
			var backRect = new Rectangle(0, 0, 79, e.ClipRectangle.Bottom);
			var gridRect = new Rectangle(79, 0, 1, e.ClipRectangle.Bottom);
			e.Graphics.FillRectangle(backBrush, backRect);
			e.Graphics.FillRectangle(gridBrush, gridRect);
			backBrush.Dispose();
			gridBrush.Dispose();
		}
		
		
		/// <summary>
		/// Paths with fewer than two backslashes are returned untouched. Otherwise, while the
		/// measured width is not below maxWidth, directory segments after the first backslash are
		/// replaced by a decoded marker. Example: for "C:\abcdef\x\file.txt", firstBS=2 and
		/// nextBS=9; since 9-2&gt;4, the result is "C:\" + marker + "\x\file.txt".
		/// </summary>
		internal static string ShortenPath(string text, int maxWidth, Graphics g, Font font)
		{
			int firstBS = text.IndexOf('\\');
			int lastBS = text.LastIndexOf('\\');
			
			if (firstBS == -1 || firstBS == lastBS)
				return text;
			
			while (true)
			{
				if (g.MeasureString(text, font).Width < maxWidth)
					return text;
				lastBS = text.LastIndexOf('\\');
				int nextBS = text.IndexOf('\\', firstBS + 1);
				// Only one directory is left between the first and last backslash. It is replaced
				// only if it spans more than three characters, and the text is returned even if it
				// is still too wide.
				if (nextBS == lastBS)
				{
					if (lastBS - firstBS > 4)
						text = text.Substring(0, firstBS + 1) + Protection.Decode("Jycn") + text.Substring(lastBS);
					return text;
				}
				else if (nextBS - firstBS > 4)
				{
					text = text.Substring(0, firstBS + 1) + Protection.Decode("Jycn") + text.Substring(nextBS);
				}
				else
				{
					// The segment after the first backslash is three characters or shorter, so it
					// is removed together with the following segment.
					int nextnextBS = text.IndexOf('\\', nextBS + 1);
					text = text.Substring(0, firstBS + 1) + Protection.Decode("J ycn") + text.Substring(nextnextBS);
				}
			}
		}
		
		
		/// <summary>
		/// Keeps group 1 of the FloatRegex match and appends StringExtensions.Right of group 2 with
		/// the given limit; input that does not match is returned unchanged.
		/// </summary>
		internal static string LimitFraction(string value, int limit)
		{
			Match floatMatch = FloatRegex.Match(value);
			if (floatMatch.Success)
			{
				var number = floatMatch.Groups[1].Value;
				var frac = floatMatch.Groups[2].Value;
				return number + StringExtensions.Right(frac, limit);
			}
			
			return value;
		}
		
		
		/// <summary>
		/// A null or empty type returns the value as is. For two type prefixes, surrounding quote
		/// characters are stripped when the inner text matches ValueRegex, and they are restored at
		/// the end. The decimal limit applies only for two exact type names.
		/// </summary>
		internal static string FormatValue(string value, string type, bool limitDecimals, int limitDecimalsTo)
		{
			if (string.IsNullOrEmpty(type))
				return value;
			var wasQuoted = false;
			var myType = type.Replace(Protection.Decode("GQ.."), "");
			
			if (myType.StartsWith(Protection.Decode("XWhuW2Ve Iw..")) || myType.StartsWith(Protection.Decode("X2VoWm0j")))
			{
				//remove quotes
				if (value.StartsWith(Protection.Decode("dA..")) && value.EndsWith(Protection.Decode("dg..")) && ValueRegex.Match(value.Substring(1, value.Length - 2)).Success)
				{
					value = value.Substring(1, value.Length - 2);
					wasQuoted = true;
				}
			}
			
			myType = myType.Replace(Protection.Decode("Iw.."), "");
			
			//limit number of decimals
			if (limitDecimals)
				if (myType == Protection.Decode("X2VoWm0.") || myType == Protection.Decode("XWhuW2Ve"))
				{
					double d;
					if (double.TryParse(value, out d))
						if (d < 1 || value.IndexOfAny(new char[]{'e', 'E'}) == -1)
					{
						var format = string.Format(Protection.Decode("P 3Q pdg.."), limitDecimalsTo);
						value = d.ToString(format);
					}
				}

			//restore quotes
			if (wasQuoted)
			{
				value = Protection.Decode("dA..") + value + Protection.Decode("d g..");
			}

			
			return value;
		}
		
		
		/// <summary>
		/// Inserts the decoded separator after any character whose count of remaining characters is
		/// a multiple of four, so groups are counted from the right. Example: "101101" becomes
		/// "10", separator, "1101".
		/// </summary>
		internal static string GroupBinaryDigits(string binary)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < binary.Length; i++)
			{
				sb.Append(binary[i]);
				if (i != binary.Length - 1 && (binary.Length - i - 1) % 4 == 0)
					sb.Append(Protection.Decode("IA.."));
			}
			return sb.ToString();
		}

		
		/// <summary>
		/// Null becomes an empty string. A decoded substring and then a regex match are removed,
		/// with trimming after each step.
		/// </summary>
		internal static string CleanType(string type)
		{
			if (type == null)
				type = "";
			
			type = type.Replace(Protection.Decode("Hw.."), "").Trim();
			type = new Regex(Protection.Decode("VVtcaG dsbVVb")).Replace(type, "").Trim();
			
			return type;
		}
		
		
		internal static bool HasTypeSuffix(DEBUG_PROPERTY_INFO[] info)
		{
			// Only the first element of info is examined.
			var type = CleanType(info[0].bstrType);
			return type.EndsWith(Protection.Decode("Iw.."));
		}
		
		
		internal enum RuleResult : int
		{
			RuleNotFound,
			BlankRuleFound,
			RuleFound
		}
		
		
		/// <summary>
		/// The rule is looked up by the cleaned type with asterisks removed: the format rule when
		/// accessor is empty, otherwise the accessor rule. An empty rule blanks the value, and null
		/// means no rule. fullValue is only changed when a rule is found.
		/// </summary>
		internal static RuleResult ApplyRule(string identifier, string type, string accessor, IDebugExpressionContext2 expressionContext, ref string value, bool wantFullValue, ref string fullValue)
		{
			var currType = CleanType(type).Replace(Protection.Decode("GQ.."), "");
			var currTypeNoStars = StarsRegex.Replace(currType, "");
			
			string valueRule = accessor == "" ? Settings.GetFormat(currTypeNoStars, false) : Settings.GetAccessor(currTypeNoStars, accessor);
			
			//rule found but blank
			if (valueRule == "")
			{
				value = "";
				return RuleResult.BlankRuleFound;
			}
			
			if (valueRule != null)
			{
				//evaluate rule, re-adding the asterisks
				var numAsterisks = currType.Length - currTypeNoStars.Length;
				var objectExpression = Protection.Decode("IQ..") + new string('*', numAsterisks) + Protection.Decode("IQ..") + identifier + Protection.Decode("IiI.");
				var ruleInterpreter = new FormatStringEvaluator();
				value = ruleInterpreter.Format(objectExpression, valueRule, expressionContext);
				fullValue = value;
				
				//generate full value
				if (wantFullValue && accessor == "")
				{
					var fullRule = Settings.GetFormat(currTypeNoStars, true);
					if (fullRule != null && fullRule != "")
						fullValue = ruleInterpreter.Format(objectExpression, fullRule, expressionContext);
				}
				
				return RuleResult.RuleFound;
			}
			
			//no rule has been found
			return RuleResult.RuleNotFound;
		}
		
		
		/// <summary>
		/// Parses in radix 10, evaluates with the shared EvalFlags and a 500 ms timeout, then
		/// requests type, value and attributes with a 250 ms timeout. It returns true only when a
		/// non-empty value string comes back; debugProperty and info can be replaced even when it
		/// returns false.
		/// </summary>
		internal static bool Evaluate(IDebugExpressionContext2 expressionContext, string expression, ref IDebugProperty2 debugProperty, ref DEBUG_PROPERTY_INFO[] info)
		{
			string error;
			uint errorCode;
			IDebugExpression2 expr;
			if (expressionContext.ParseText(expression, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out expr, out error, out errorCode) == VSConstants.S_OK)
			{
				debugProperty = null;
				if (expr.EvaluateSync(EvalFlags, 500, null, out debugProperty) == VSConstants.S_OK)
				{
					info = new DEBUG_PROPERTY_INFO[1];
					if (debugProperty.GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE
						| enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE
						| enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB
						| enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND, 10, 250, null, 0, info) == VSConstants.S_OK)
						if (info[0].bstrValue != null && info[0].bstrValue != "")
					{
						return true;
					}
				}
			}
			return false;
		}
		
		
		/// <summary>
		/// Acts only when the attributes mark a raw string and the property implements
		/// IDebugProperty3. The UTF-16 code units are copied into a byte array at two bytes per
		/// unit and decoded as Unicode. value receives the escaped literal, while fullValue
		/// receives the prefix plus the unescaped text.
		/// </summary>
		internal static bool GetRawString(IDebugProperty2 debugProperty, DEBUG_PROPERTY_INFO[] info, ref string value, ref string fullValue)
		{
			if ((info[0].dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING) != 0)
			{
				var dbgProp3 = debugProperty as IDebugProperty3;
				uint strLength;
				if (dbgProp3 != null && dbgProp3.GetStringCharLength(out strLength) == VSConstants.S_OK)
				{
					var strChars = new ushort[strLength];
					uint actualLength;
					if (dbgProp3.GetStringChars(strLength, strChars, out actualLength) == VSConstants.S_OK)
					{
						var nPrefix = "";
						// The PrefixRegex group from the incoming value is carried over only when
						// the cleaned type ends with the decoded suffix.
						if (HasTypeSuffix(info))
						{
							var likeMatch = PrefixRegex.Match(value);
							if (likeMatch.Success)
								nPrefix += likeMatch.Groups[1].Value + Protection.Decode("MwM.");
						}

						nPrefix += Protection.Decode("TG1rYmdgGWhf GWV e Z2BtYRk.") + strLength + Protection.Decode("MwM.");
						var bytes = new byte[strChars.Length * 2];
						Buffer.BlockCopy(strChars, 0, bytes, 0, strChars.Length * 2);
						var unicodePart = Encoding.Unicode.GetString(bytes);
						
						//escape result since it's added in a string
						value = ToLiteral(unicodePart);
						fullValue = nPrefix + unicodePart;
						
						// Example: for a 150000-character fullValue, the first 100000 and last 50
						// characters are kept, and 49950 is reported as the omitted count.
						if (fullValue.Length > 100000 + 1000)
						{
							var numEllipsed = fullValue.Length - 100000 - 50;
							fullValue = fullValue.Substring(0, 100000) + Protection.Decode("GVQn Jyc.") + numEllipsed + Protection.Decode("G VxhWmtaXG1ea2wZ a15maG9 eXScnJ1YZ") + fullValue.Substring(fullValue.Length - 50);
						}
						return true;
					}
				}
			}
			return false;
		}
		
		
		/// <summary>
		/// Computes a luma value with 0.299/0.587/0.114 weights, doubles it up to 255, and blends
		/// each channel as one quarter original and three quarters gray. Example: pure red
		/// (255,0,0) gives gray 152.49 and the result (178,114,114).
		/// </summary>
		internal static System.Windows.Media.Color Fade(System.Windows.Media.Color c)
		{
			var g = c.R * .299 + c.G * .587 + c.B * .114;
			g = Math.Min(255, g * 2);
			return System.Windows.Media.Color.FromRgb(
				(byte)((c.R + g * 3) / 4), (byte)((c.G + g * 3) / 4), (byte)((c.B + g * 3) / 4));
		}
		

		internal static DialogResult ShowModal(Form dialog)
		{
			if (Dte == null)
				return dialog.ShowDialog();
			
			IVsUIShell uiShell; Win32Window wp;
			GetDialogOwner(out uiShell, out wp);

			// Shell modeless windows are disabled while the dialog runs, and the finally block
			// re-enables them even if ShowDialog throws.
			uiShell.EnableModeless(0);
			try
			{
				return dialog.ShowDialog(wp);
			}
			finally
			{
				uiShell.EnableModeless(1);
			}
		}
		
		
		internal static void ShowModeless(Form dialog)
		{
			// Without a DTE there is no shell owner window, so a plain Show is used.
			if (Dte == null)
			{
				dialog.Show();
				return;
			}
			
			IVsUIShell uiShell; Win32Window wp;
			GetDialogOwner(out uiShell, out wp);

			dialog.Show(wp);
			
			//center it in Visual Studio
			Window window = GetMainWindow();
			RECT anchor = new RECT();
			if (window != null && GetWindowRect(GetDte().MainWindow.HWnd, out anchor))
				dialog.Location = new System.Drawing.Point(anchor.Left + anchor.Width / 2 - dialog.Width / 2,	anchor.Top + anchor.Height / 2 - dialog.Height / 2);
		}
		
		
		/// <summary>
		/// Requires a non-null Dte, which both callers check first; the owner HWND comes from the
		/// shell's IVsUIShell service.
		/// </summary>
		private static void GetDialogOwner(out IVsUIShell uiShell, out Win32Window wp)
		{
			var serviceProvider = Dte as Microsoft.VisualStudio.OLE.Interop.IServiceProvider;
			var vsService = new Microsoft.VisualStudio.Shell.ServiceProvider(serviceProvider);
			uiShell = vsService.GetService(typeof(SVsUIShell)) as IVsUIShell;
			IntPtr ptr; uiShell.GetDialogOwnerHwnd(out ptr);
			wp = new Win32Window(ptr);
		}
		
		
		internal static int ShowMessage(string message)
		{
			// Uses the global service provider rather than Dte, so it does not depend on SetDte. A
			// failing HRESULT throws, and the pressed button's ID is returned.
			var uiShell = (IVsUIShell)Package.GetGlobalService(typeof(SVsUIShell));
			var id = Guid.Empty;
			var result = 0;
			Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(uiShell.ShowMessageBox(0, ref id, "", message, string.Empty, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_INFO, 0, out result));
			return result;
		}
		
		
		public static Window GetMainWindow()
		{
			var hwnd = GetDte().MainWindow.HWnd;
			var source = System.Windows.Interop.HwndSource.FromHwnd(hwnd);
			// The HWND must belong to a WPF HwndSource whose root visual is a Window, or the cast
			// fails.
			return (Window)source.RootVisual;
		}
		
		
		/// <summary>
		/// Wraps the text in decoded delimiters and drops NUL characters. The quote, backslash and
		/// listed control characters become decoded escape sequences. Any other control character
		/// becomes a decoded prefix plus its numeric code, formatted with a decoded format string.
		/// </summary>
		public static string ToLiteral(string input)
		{
			var literal = new StringBuilder(input.Length + 2);
			literal.Append(Protection.Decode("Gw.."));
			foreach (char c in input)
			{
				switch (c)
				{
					case '\0':
						continue;
					case '"':
						literal.Append(Protection.Decode("VRs."));
						continue;
					case '\\':
						literal.Append(Protection.Decode("VVU."));
						continue;
					case '\a':
						literal.Append(Protection.Decode("VVo."));
						continue;
					case '\b':
						literal.Append(Protection.Decode("VVs."));
						continue;
					case '\f':
						literal.Append(Protection.Decode("VV8."));
						continue;
					case '\n':
						literal.Append(Protection.Decode("VWc."));
						continue;
					case '\r':
						literal.Append(Protection.Decode("VWs."));
						continue;
					case '\t':
						literal.Append(Protection.Decode("V W0."));
						continue;
					case '\v':
						literal.Append(Protection.Decode("VW8."));
						continue;
				}

				if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Control)
					literal.Append(Protection.Decode("VW4."))
						.Append(((ushort)c).ToString(Protection.Decode("cS0.")));
				else
					literal.Append(c);
			}
			literal.Append(Protection.Decode("G w.."));
			return literal.ToString();
		}
		
		
		/// <summary>
		/// Field order matches the Win32 RECT layout used by GetWindowRect and MapDialogRect. The
		/// Width and Height setters move Right or Bottom and keep Left and Top fixed.
		/// </summary>
		public struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;

			public int Width
			{
				get
				{
					return Right - Left;
				}
				set
				{
					Right = value + Left;
				}
			}

			public int Height
			{
				get
				{
					return Bottom - Top;
				}
				set
				{
					Bottom = value + Top;
				}
			}
		}
		
		
		/// <summary>
		/// Mutable and shared; every Evaluate call reads the current value.
		/// </summary>
		internal static enum_EVALFLAGS EvalFlags = enum_EVALFLAGS.EVAL_NOSIDEEFFECTS;
		
		
		/// <summary>
		/// Returns zero for points inside or on the rectangle. Example: a 0..10 square and point
		/// (13,14) give dx=3 and dy=4, so the distance is 5.
		/// </summary>
		internal static double Distance(System.Windows.Rect r, System.Windows.Point p)
		{
			var dx = Math.Max(r.Left - p.X, Math.Max(0, p.X - r.Right));
			var dy = Math.Max(r.Top - p.Y, Math.Max(0, p.Y - r.Bottom));
			return Math.Sqrt(dx * dx + dy * dy);
		}
	}
}
