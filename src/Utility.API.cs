/*
 * Helpers for a Visual Studio debugger extension that turn debugger values into display strings,
 * apply per-type format rules and place WinForms dialogs over the IDE window. Values typically
 * come from Evaluate, which parses and evaluates an expression and fills one DEBUG_PROPERTY_INFO
 * entry. TryGetValueForFullStrings and ReplaceUsingRuleConfiguration then rewrite the display
 * value and full value they receive by reference. The DTE object is fetched lazily by GetDTE and
 * cached in a static field, which the dialog helpers read directly. Several methods share the four
 * static regular expressions declared near the top.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Interop;
using IOLEServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace IxreLix
{
    /// <summary>
    /// All members are static, so the fields below are process-wide state shared by every caller.
    /// </summary>
    internal class Utility
    {
        /// <summary>
        /// Win32 edit-control message for setting tab stops; with the SendMessage overload below,
        /// the int[] lParam carries the tab stop positions.
        /// </summary>
        internal const int EM_SETTABSTOPS = 0x00CB;

        /// <summary>
        /// Fills lpRect with the window bounds in screen coordinates; SetLastError lets
        /// Marshal.GetLastWin32Error report why a false return happened.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        [DllImport("User32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr h, int msg, int wParam, int[] lParam);

        /// <summary>
        /// Converts a rectangle from dialog units to pixels in place, which is why lpRect is passed
        /// by ref.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool MapDialogRect(IntPtr hDlg, ref RECT lpRect);

        /// <summary>
        /// Each pattern is built once and reused by the methods below; SetTextLimit reads groups 1
        /// and 2 of rxStringLit, TryGetValueForFullStrings reads group 1 of rxCharLit, and
        /// ReplaceUsingRuleConfiguration measures how much rxRightBrackets removes.
        /// </summary>
        internal static Regex ReDecimal = new Regex("");
        internal static Regex rxCharLit = new Regex("");
        internal static Regex rxRightBrackets = new Regex("");
        internal static Regex rxStringLit = new Regex("");

        /// <summary>
        /// Filled on the first GetDTE call; ShowDialogProperly and GetVisualStudioParent read this
        /// field directly, so they see null until GetDTE has run once.
        /// </summary>
        static EnvDTE80.DTE2 globalDTE = null;

        /// <summary>
        /// Used by every Evaluate call; because the field is static and writable, changing it
        /// affects all later evaluations.
        /// </summary>
        internal static enum_EVALFLAGS evalFlags = enum_EVALFLAGS.EVAL_NOSIDEEFFECTS;

        /// <summary>
        /// If the global service lookup or the cast fails, null is returned and the lookup is
        /// retried on the next call.
        /// </summary>
        internal static EnvDTE80.DTE2 GetDTE()
        {
            if (globalDTE == null)
                globalDTE = Package.GetGlobalService(typeof(SDTE)) as EnvDTE80.DTE2;
            return globalDTE;
        }

        /// <summary>
        /// Fills a 79-pixel strip at the left edge and a one-pixel darker divider at x = 79, both
        /// reaching the bottom of the clip rectangle.
        /// </summary>
        internal static void DebugGrid_Paint(object sender, PaintEventArgs e)
        {
            Brush br1 = new SolidBrush(System.Drawing.Color.FromArgb(236, 233, 216));
            Brush br2 = new SolidBrush(System.Drawing.Color.FromArgb(212, 205, 166));

            // Draw the left panel
            Rectangle rect1 = new Rectangle(0, 0, 79, e.ClipRectangle.Bottom);
            Rectangle rect2 = new Rectangle(79, 0, 1, e.ClipRectangle.Bottom);
            e.Graphics.FillRectangle(br1, rect1);
            e.Graphics.FillRectangle(br2, rect2);

            br1.Dispose();
            br2.Dispose();
        }

        /// <summary>
        /// Shortens a backslash path to fit maxWidth by repeatedly replacing folders after the
        /// first backslash with "....". For example, a too-wide "C:\alpha\beta\file.cs" becomes
        /// "C:\....\beta\file.cs", then "C:\....\file.cs", and that last form is returned even if
        /// it is still too wide.
        /// </summary>
        internal static string LimitText(string text, Int32 maxWidth, Graphics g, Font font)
        {
            Int32 iDriveIndex = text.IndexOf('\\');
            Int32 iFileIndex = text.LastIndexOf('\\');

            // With no backslash, or with only one, there is no folder to collapse.
            if (iDriveIndex == -1 || iDriveIndex == iFileIndex)
                return text;

            while (true)
            {
                if (g.MeasureString(text, font).Width < maxWidth)
                    return text;

                iFileIndex = text.LastIndexOf('\\');
                Int32 iFolderIndex = text.IndexOf('\\', iDriveIndex + 1);

                // Only the file name follows the first backslash, so the single remaining folder
                // is collapsed once (if it is longer than the marker) and the result is returned
                // whatever its width.
                if (iFolderIndex == iFileIndex)
                {
                    if (iFileIndex - iDriveIndex > 4)
                        text = text.Substring(0, iDriveIndex + 1) + @"...." + text.Substring(iFileIndex);

                    return text;
                }

                // The first folder after the drive becomes "....". When that folder has four
                // characters or fewer, as the marker has, the folder after it is dropped too.
                if (iFolderIndex - iDriveIndex > 5)
                    text = text.Substring(0, iDriveIndex + 1) + @"...." + text.Substring(iFolderIndex);
                else
                {
                    // Another backslash is guaranteed here because iFolderIndex differs from
                    // iFileIndex.
                    Int32 iLastFolderIndex = text.IndexOf('\\', iFolderIndex + 1);
                    text = text.Substring(0, iDriveIndex + 1) + @"...." + text.Substring(iLastFolderIndex);
                }
            }
        }

        /// <summary>
        /// For example, "C:\src\a.cpp" and "Main" give "a.cpp::Main"; an empty scope gives "" even
        /// when a path is present.
        /// </summary>
        internal static string ParsedFileName(string sourcePathname, string scopeName)
        {
            if (string.IsNullOrEmpty(scopeName))
                return "";

            return Path.GetFileName(sourcePathname) + "::" + scopeName;
        }

        /// <summary>
        /// On a rxStringLit match, returns group 1 followed by StringExtensions.Right applied to
        /// group 2 and limit; any other input is returned unchanged.
        /// </summary>
        internal static string SetTextLimit(string value, Int32 limit)
        {
            Match m = rxStringLit.Match(value);

            if (m.Success)
            {
                string quotes = m.Groups[1].Value;
                string text = m.Groups[2].Value;
                return quotes + StringExtensions.Right(text, limit);
            }

            return value;
        }

        /// <summary>
        /// Changes the displayed value based on the variable type.
        /// </summary>
        internal static string ConvertTextValueAccordingToDataType(string value, string type, bool limitDecimals, Int32 limitDecimalsTo)
        {
            if (string.IsNullOrEmpty(type))
                return value;

            // A decimal shown in quotes is unwrapped so that double.TryParse can read it, and
            // bWasEnclosing restores the quotes at the end.
            bool bWasEnclosing = false;
            string strippedType = type.Replace("[]", "");
            if (strippedType.StartsWith("System.Decimal") || strippedType.StartsWith("Decimal"))
            {
                if (value.StartsWith("\"") && value.EndsWith("\"") && ReDecimal.Match(value.Substring(1, value.Length - 2)).Success)
                {
                    value = value.Substring(1, value.Length - 2);
                    bWasEnclosing = true;
                }
            }

            //remove unnecessary decimals for variable watches
            strippedType = strippedType.Replace("<>", "");
            // After "[]" and "<>" are removed, array and generic forms of Double and Decimal also
            // qualify; any other type is left untouched.
            if (limitDecimals)
                if (strippedType == "System.Double" || strippedType == "System.Decimal")
                {
                    double dValue;
                    // double.TryParse uses the current culture, so the decimal separator it
                    // accepts follows the user's settings.
                    if (double.TryParse(value, out dValue))
                        if (dValue < 1 || value.IndexOfAny(new char[] { 'e', 'E' }) == -1)
                        {
                            string format = string.Format("", limitDecimalsTo);
                            value = dValue.ToString(format);
                        }
                }

            if (bWasEnclosing)
                value = "\"" + value + "\"";

            return value;
        }

        /// <summary>
        /// Otherwise large data is hard to read.
        /// </summary>
        /// <param name="binary">Binary numerical version of something.</param>
        internal static string SpaceOutBytesForReadability(string binary)
        {
            // Inserts a space every four characters counted from the right, so groups line up with
            // the last digit: "101101" becomes "10 1101".
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < binary.Length; i++)
            {
                stringBuilder.Append(binary[i]);

                if (i != binary.Length - 1 && (binary.Length - i - 1) % 4 == 0)
                    stringBuilder.Append(' ');
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Clean up a type name.
        /// </summary>
        /// <param name="type">The raw type name.</param>
        /// <returns>The cleaned up type name.</returns>
        internal static string CleanupType(string type)
        {
            // Null becomes "". Every '*' is removed, then every identifier followed by "::", so
            // "std::string *" becomes "string".
            if (type == null)
                type = "";

            type = type.Replace("*", "").Trim();
            type = new Regex(@"[a-zA-Z][a-zA-Z_\d]*::").Replace(type, "").Trim();
            return type;
        }

        /// <summary>
        /// Examines DEBUG_PROPERTY_INFO attributes to see if the data type represented by the debug object is a string.
        /// </summary>
        internal static bool IsCDebugPropertyString(DEBUG_PROPERTY_INFO[] info)
        {
            // Only the first entry is read, and any type ending in '*' passes, e.g. "int *" as
            // well as "char *".
            string type = (info[0].bstrType ?? "").Trim();
            return type.EndsWith("*");
        }

        /// <summary>
        /// Pairs with Utility.IsCDebugPropertyString.
        /// </summary>
        internal static bool TryGetValueForFullStrings(IDebugProperty2 debugProperty, DEBUG_PROPERTY_INFO[] info, ref string value, ref string fullValue)
        {
            // Runs only when the debugger marks the value as a raw string and the property also
            // implements IDebugProperty3; otherwise false is returned and value and fullValue are
            // left unchanged.
            if ((info[0].dwAttrib & enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING) != 0)
            {
                IDebugProperty3 debugProperty3 = debugProperty as IDebugProperty3;
                uint stringLength;

                if (debugProperty3 != null &&
                    debugProperty3.GetStringCharLength(out stringLength) == VSConstants.S_OK)
                {
                    // The buffer is sized from the reported character count, so the whole string
                    // is read rather than the debugger's shortened display text.
                    ushort[] unicodeArray = new ushort[stringLength];
                    uint lengthRead = 0;

                    if (debugProperty3.GetStringChars(stringLength, unicodeArray, out lengthRead) == VSConstants.S_OK)
                    {
                        string fullValueFromDebugProperty = "";

                        // For pointer types the full value starts with rxCharLit group 1 plus a
                        // quote, followed by the length in braces added below.
                        if (IsCDebugPropertyString(info))
                        {
                            Match m = rxCharLit.Match(value);

                            if (m.Success)
                                fullValueFromDebugProperty = fullValueFromDebugProperty + m.Groups[1].Value + "'";
                        }

                        fullValueFromDebugProperty += "{" + stringLength + "}";

                        // The UTF-16 code units are copied byte for byte and decoded as
                        // little-endian Unicode; value is then rebuilt as a quoted, escaped
                        // literal by ToVSCodeString.
                        byte[] bytes = new byte[unicodeArray.Length * 2];
                        Buffer.BlockCopy(unicodeArray, 0, bytes, 0, unicodeArray.Length * 2);
                        string value2 = Encoding.Unicode.GetString(bytes);

                        //string representation of type value is enclosed by double quotes
                        value = Utility.ToVSCodeString(value2);

                        //string representation of full type value
                        fullValue = fullValueFromDebugProperty + value2;

                        // Strings of up to 101000 characters are kept whole. A 150000-character
                        // value keeps its first 100000 and last 50 characters around "'...<49950
                        // more characters>...".
                        if (fullValue.Length > 101000)
                        {
                            int cutOffLength = fullValue.Length - 100000 - 50;
                            fullValue = fullValue.Substring(0, 100000) + "'...<" + cutOffLength + " more characters>..." + fullValue.Substring(fullValue.Length - 50);
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Enhance the color.
        /// </summary>
        internal static System.Windows.Media.Color LightenWhiteHighlightColor(System.Windows.Media.Color c)
        {
            // shift towards white individually based on the color using weight and percentage
            double percentage = c.R * 0.299 + c.G * 0.587 + c.B * 0.114;
            // The weights are the Rec. 601 luminance factors. The doubled luminance, capped at
            // 255, is blended in at three parts to one: pure red (255,0,0) gives 152.49, so the
            // result is (178,114,114).
            percentage = Math.Min(255, percentage * 2);
            var newColor = System.Windows.Media.Color.FromRgb((byte)((c.R + percentage * 3) / 4), (byte)((c.G + percentage * 3) / 4), (byte)((c.B + percentage * 3) / 4));
            return newColor;
        }

        /// <summary>
        /// Shows the dialog modally, owned by the Visual Studio main window.
        /// </summary>
        internal static DialogResult ShowDialogProperly(Form dialog)
        {
            // Until GetDTE has cached the DTE, the dialog is shown without an owner.
            if (globalDTE == null)
                return dialog.ShowDialog();

            IVsUIShell uiShell;
            Win32Window parentWpfWindow;
            GetVisualStudioParent(out uiShell, out parentWpfWindow);
            // Modeless IDE windows are disabled while the dialog runs; the finally block
            // re-enables them even if ShowDialog throws.
            uiShell.EnableModeless(0);

            try
            {
                return dialog.ShowDialog(parentWpfWindow);
            }
            finally
            {
                uiShell.EnableModeless(1);
            }
        }

        /// <summary>
        /// Shows the dialog non-modally, owned by the Visual Studio main window.
        /// </summary>
        internal static void ShowDialogProperlyNonModal(Form dialog)
        {
            IVsUIShell uiShell;
            Win32Window parentWpfWindow;
            GetVisualStudioParent(out uiShell, out parentWpfWindow);
            // The dialog is shown first and then moved, so it can appear briefly at its default
            // position.
            dialog.Show(parentWpfWindow);
            System.Windows.Window mainWindow = GetMainWindow();

            // Center the dialog over the Visual Studio main window
            RECT parentWindowScreenRect = new RECT();

            // The dialog is centred only when the WPF main window is found and GetWindowRect
            // succeeds; for a parent with Left 100 and Width 1000 and a dialog 400 wide, X = 100 +
            // 500 - 200 = 400.
            if (mainWindow != null && GetWindowRect(GetDTE().MainWindow.HWnd, out parentWindowScreenRect))
                dialog.Location = new System.Drawing.Point(parentWindowScreenRect.Left + parentWindowScreenRect.Width / 2 - dialog.Width / 2, parentWindowScreenRect.Top + parentWindowScreenRect.Height / 2 - dialog.Height / 2);
        }

        /// <summary>
        /// Uses the cached globalDTE as the service provider; wpfParentWindow stays null when the
        /// UI shell service is unavailable.
        /// </summary>
        private static void GetVisualStudioParent(out IVsUIShell uiShell, out Win32Window wpfParentWindow)
        {
            wpfParentWindow = null;

            IOLEServiceProvider provider = globalDTE as IOLEServiceProvider;
            ServiceProvider serviceProvider = new ServiceProvider(provider);
            uiShell = serviceProvider.GetService(typeof(SVsUIShell)) as IVsUIShell;

            if (uiShell != null)
            {
                IntPtr parentWindow;
                uiShell.GetDialogOwnerHwnd(out parentWindow);
                wpfParentWindow = new Win32Window(parentWindow);
            }
        }

        /// <summary>
        /// Quick dialog to see a value.
        /// </summary>
        internal static Int32 ShowMessageBox(string message)
        {
            // Shows an OK-only information box with an empty title and returns the id of the
            // pressed button; a failing HRESULT becomes an exception through
            // ErrorHandler.ThrowOnFailure.
            IVsUIShell uiShell = (IVsUIShell)Package.GetGlobalService(typeof(SVsUIShell));
            Guid clsid = Guid.Empty;
            Int32 result;
            ErrorHandler.ThrowOnFailure(uiShell.ShowMessageBox(0, ref clsid, "", message,
                string.Empty, 0, OLEMSGBUTTON.OLEMSGBUTTON_OK,
                OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST, OLEMSGICON.OLEMSGICON_INFO, 0, out result));
            return result;
        }

        /// <summary>
        /// Get main window so we can position new winforms in the proper place.
        /// </summary>
        public static System.Windows.Window GetMainWindow()
        {
            IntPtr hwnd = GetDTE().MainWindow.HWnd;
            // Wraps the main window handle in an HwndSource and casts its root visual to a WPF
            // Window.
            HwndSource source = HwndSource.FromHwnd(hwnd);
            return (System.Windows.Window)source.RootVisual;
        }

        /// <summary>
        /// Produces an escaped string literal enclosed in double quotes.
        /// </summary>
        public static string ToVSCodeString(string input)
        {
            // The capacity leaves room for the two enclosing quotes; escapes make the final string
            // longer than this.
            StringBuilder literal = new StringBuilder(input.Length + 2);
            literal.Append("\"");

            foreach (var c in input)
            {
                switch (c)
                {
                    // NUL characters are dropped entirely rather than escaped.
                    case '\0':
                        continue;

                    case '\"':
                        literal.Append("\\\"");
                        break;

                    case '\\':
                        literal.Append(@"\\");
                        break;

                    case '\a':
                        literal.Append(@"\a");
                        break;

                    case '\b':
                        literal.Append(@"\b");
                        break;

                    case '\f':
                        literal.Append(@"\f");
                        break;

                    case '\n':
                        literal.Append(@"\n");
                        break;

                    case '\r':
                        literal.Append(@"\r");
                        break;

                    case '\t':
                        literal.Append(@"\t");
                        break;

                    case '\v':
                        literal.Append(@"\v");
                        break;

                    default:
                        if (Char.GetUnicodeCategory(c) != UnicodeCategory.Control)
                            literal.Append(c);
                        else
                        {
                            literal.Append(@"\u");
                            literal.Append(((ushort)c).ToString("x4"));
                        }

                        break;
                }
            }

            literal.Append("\"");

            return literal.ToString();
        }

        /// <summary>
        /// Distance from point p to the nearest point of rectangle r.
        /// </summary>
        internal static double PerpendicularDistance(System.Windows.Rect r, System.Windows.Point p)
        {
            // Each axis gap is zero when p lies within that span. For a rectangle from (0,0) to
            // (10,10) and p = (13,14), the gaps are 3 and 4, so the distance is 5.
            double x = Math.Max(r.Left - p.X, Math.Max(0, p.X - r.Right));
            double y = Math.Max(r.Top - p.Y, Math.Max(0, p.Y - r.Bottom));
            return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// See if any custom format rule applies to the type.
        /// </summary>
        internal static RuleResult ReplaceUsingRuleConfiguration(string identifier, string type, string accessor, IDebugExpressionContext2 expressionContext, 
            ref string value, bool wantFullValue, ref string fullValue)
        {
            // Both strings have pointer stars, qualifiers and "[]" removed; the number of
            // characters that rxRightBrackets removes decides how many dereferences are added
            // below.
            string strippedType = Utility.CleanupType(type).Replace("[]", "");
            string strippedRaw = rxRightBrackets.Replace(strippedType, "");

            // GetFormat is used when there is no accessor, otherwise GetAccessor. An empty result
            // means a blank rule, which clears value and leaves fullValue untouched; null means no
            // rule applies.
            string replace = accessor == "" ? Settings.GetFormat(strippedRaw, false) : Settings.GetAccessor(strippedRaw, accessor);
            if (replace == "")
            {
                value = "";
                return RuleResult.BlankRuleFound;
            }

            if (replace == null)
                return RuleResult.RuleNotFound;

            // If two characters were removed and the identifier is "p", the expression becomes
            // "((**((p))))".
            int pointerSize = strippedType.Length - strippedRaw.Length;
            string specialExpression = "((" + new string('*', pointerSize) + "((" + identifier + "))))";

            FormatStringEvaluator parser = new FormatStringEvaluator();

            //Get custom-formatted value.
            value = parser.Format(specialExpression, replace, expressionContext);
            // fullValue defaults to the short formatted value and is replaced only when a full
            // value is wanted, there is no accessor, and a non-empty full rule exists.
            fullValue = value;

            //Get custom-formatted full-value.
            if (wantFullValue && accessor == "")
            {
                string fullReplace = Settings.GetFormat(strippedRaw, true);

                if ((fullReplace != null) && (fullReplace != ""))
                    fullValue = parser.Format(specialExpression, fullReplace, expressionContext);
            }

            return RuleResult.RuleFound;
        }

        /// <summary>
        /// Evaluates the expression and reads its property info.
        /// </summary>
        internal static bool Evaluate(IDebugExpressionContext2 expressionContext, string expression,
            ref IDebugProperty2 debugProperty, ref DEBUG_PROPERTY_INFO[] info)
        {
            // Parses in radix 10, evaluates synchronously with a 500 ms timeout using evalFlags,
            // then requests type, value, attributes and auto-expand text with a 250 ms timeout.
            if (expressionContext.ParseText(expression, enum_PARSEFLAGS.PARSE_EXPRESSION, 10, out IDebugExpression2 expressionRead, out _, out _) == VSConstants.S_OK)
            {
                // debugProperty is cleared before evaluation, but a property that evaluated
                // successfully stays assigned even when the method then returns false.
                debugProperty = null;

                if (expressionRead.EvaluateSync(evalFlags, 500, null, out debugProperty) == VSConstants.S_OK)
                {
                    // The caller's info array is replaced only after evaluation succeeds; true
                    // also requires a non-empty value string.
                    info = new DEBUG_PROPERTY_INFO[1];

                    if (debugProperty.GetPropertyInfo(
                            enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE |
                            enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE |
                            enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB |
                            enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE_AUTOEXPAND
                        , 10, 250, null, 0, info) == VSConstants.S_OK && info[0].bstrValue != null && info[0].bstrValue != "")
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The field order Left, Top, Right, Bottom matches the Win32 RECT layout that the
        /// GetWindowRect and MapDialogRect imports fill. Setting Width or Height moves Right or
        /// Bottom and keeps Left and Top fixed.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public int Width
            {
                get { return Right - Left; }
                set { Right = value + Left; }
            }

            public int Height
            {
                get { return Bottom - Top; }
                set { Bottom = value + Top; }
            }
        }

        /// <summary>
        /// Outcome of ReplaceUsingRuleConfiguration; only RuleFound means value was formatted by a
        /// rule, while BlankRuleFound means value was cleared.
        /// </summary>
        internal enum RuleResult
        {
            RuleNotFound = 0,
            BlankRuleFound = 1,
            RuleFound = 2
        }
    }
}
