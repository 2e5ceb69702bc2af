using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace IxreLix {
	/// <summary>
	/// Static store for preferences plus licence and trial state. Every file read or write runs
	/// under a machine-wide named mutex, so separate editor instances never touch the file at once.
	/// </summary>
	class Settings {
		static string filePath = string.Concat(new string[] { System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Path.DirectorySeparatorChar.ToString(), KeyChecker.decodeString(@"Pmdt a2JaZxlC Z2Vi Z14ZUFptXGE."), Path.DirectorySeparatorChar.ToString(), KeyChecker.decodeString(@"P m dta 2J aZ 0Jn Z WJnXlB abVxh TF5tbWJnYGwncWZl") });

		public static string key = "";
		public static bool isFirstRun = true;
		public static bool isEnabled = true;
		public static bool showRawPointers = false;
		public static bool done086Upgrade = false;
		public static bool done095Upgrade = false;
		public static int maxWidth = 20;
		public static bool limitDecimals = false;
		public static int limitDecimalsTo = 4;
		public static bool hoverPopups = true;
		public static List<List<string>> substitutions = new List<List<string>>();
		public static List<List<string>> accessors = new List<List<string>>();
		public static HashSet<string> pinnedAccessors = new HashSet<string>();
		public static Dictionary<string, string> accessorLookup = new Dictionary<string, string>();
		public static List<List<string>> formats = new List<List<string>>();
		public static Dictionary<string, string> formatLookup = new Dictionary<string, string>();
		public static Dictionary<string, string> fullFormatLookup = new Dictionary<string, string>();
		/// <summary>
		/// Scope, then identifier, then popup. Only the outer map is concurrent; the inner
		/// dictionaries are plain.
		/// </summary>
		public static ConcurrentDictionary<string, Dictionary<string, PinnedPopup>> pinnedPopups = new ConcurrentDictionary<string, Dictionary<string, PinnedPopup>>();
		public static Dictionary<string, PinnedPopup> emptyScope(string unusedKey) { return new Dictionary<string, PinnedPopup>(); }

		public static bool invalidKey = false;
		public static bool isLicensed = false;
		public static bool showKeyError = false;
		public static string licenseDescription = KeyChecker.decodeString(@"TWtiWmUZZWJ cXmdsXhkhXGV i XGQZb WgZXm dtXm sZ ZWJcX mdsXhlkXnIi");
		public static string keyPrompt = KeyChecker.decodeString(@"IU1 r Yl p l GWViXF5nbF4i");

		private static string trialBase1 = KeyChecker.decodeString(@"QUQ,Ulg8T k tLPkdN WE5MPks.");
		private static string trialBase2 = KeyChecker.decodeString(@"V Q..");
		private static string trialBase3 = KeyChecker.decodeString(@"TG hfbX Baa14.");
		private static string trialBase4 = KeyChecker.decodeString(@"VQ..");
		private static string trialBase5 = KeyChecker.decodeString(@"RmJc a2 hsaF9t");
		private static string trialBase6 = KeyChecker.decodeString(@"VQ..");
		private static string trialBase7 = KeyChecker.decodeString(@"UGJnXWhwbA..");
		private static string trialBase8 = KeyChecker.decodeString(@"VQ..");
		private static string trialBase9 = KeyChecker.decodeString(@"PG5ra15 n bQ..");
		private static string trialBaseA = KeyChecker.decodeString(@"T15 rbGJoZw..");
		private static string trialBaseB = KeyChecker.decodeString(@"d Co.");
		private static string trialBaseC = KeyChecker.decodeString(@"LC0wXFwp");
		private static string trialBaseD = KeyChecker.decodeString(@"LiYvMQ..");
		private static string trialBaseE = KeyChecker.decodeString(@"LS4m LTA.");
		private static string trialBaseF = KeyChecker.decodeString(@"M F w mW14.");
		private static string trialBaseG = KeyChecker.decodeString(@"KSk mWis.");
		private static string trialBaseH = KeyChecker.decodeString(@"XS 0v XC teWzA.");
		private static string trialBaseI = KeyChecker.decodeString(@"M i92");
		private static string trialKey = null;
		private static string trialValueName = null;
		private static DateTime lastTrialDaysWrite = DateTime.Now.Subtract(new TimeSpan(6, 0, 0));
		private static DateTime trialDaysBaseDate = new DateTime(2000, 1, 1);
		/// <summary>
		/// 999 means the trial count has not been read from the registry yet; the first
		/// checkTrialKey call replaces it.
		/// </summary>
		public static int trialDaysLeft = 999;
		public static int licenseBalance = 0;

		private static Mutex mutex = new Mutex(false, KeyChecker.decodeString(@"Pmdta2JaZ0J nZ WJ nXl BabVxhWExe b W1iZ2BsWEZubV5x"));

		private static Regex replaceSumsPattern = new Regex(KeyChecker.decodeString(@"VXQhVFd0dlYkI lV2"));
		private static Regex replaceLoadsOfDecimalsPattern = new Regex(KeyChecker.decodeString(@"I Tg1 GlVVInQ."));
		private static Regex replaceNineDecimalsPattern = new Regex(KeyChecker.decodeString(@"ITg1G lVV InY."));

		/// <summary>
		/// Saves the statics under the mutex, refreshes licence state, then adds or removes
		/// watches. Errors show a message box instead of propagating.
		/// </summary>
		public static void writeSettings() {
			lockSettings();
			try {
				StreamWriter sw = null;
				try {
					string directoryPath = Path.GetDirectoryName(filePath);
					if (!Directory.Exists(directoryPath)) Directory.CreateDirectory(directoryPath);
					sw = new StreamWriter(filePath);

					_Settings settings = new _Settings();
					settings.key = key;
					// Always saved as false, so any read after a write sees isFirstRun false.
					settings.isFirstRun = false;
					settings.isEnabled = isEnabled;
					settings.showRawPointers = showRawPointers;
					settings.done086Upgrade = done086Upgrade;
					settings.done095Upgrade = done095Upgrade;
					settings.maxWidth = maxWidth;
					settings.limitDecimals = limitDecimals;
					settings.limitDecimalsTo = limitDecimalsTo;
					settings.hoverPopups = hoverPopups;
					foreach (KeyValuePair<string, Dictionary<string, PinnedPopup>> scope in pinnedPopups) {
						foreach (KeyValuePair<string, PinnedPopup> popupElement in scope.Value) {
							settings.pinnedPopups.Add(popupElement.Value);
						}
					}
					settings.substitutions = substitutions;
					settings.accessors = accessors;
					settings.formats = formats;

					XmlSerializer xs = new XmlSerializer(typeof(_Settings));
					xs.Serialize(sw, settings);
					sw.Close();
					// Nulled so the finally block does not close the writer a second time.
					sw = null;
					checkIfLicensed();
				}
				finally {
					if (sw != null) sw.Close();
					unlockSettings();
				}
			}
			catch (Exception e) {
				System.Windows.Forms.MessageBox.Show(e.Message, KeyChecker.decodeString(@"Pmdta 2 J aZxl CZ2V i Z 1 4ZUFptXGE."));
			}
			// Runs outside the try and after the lock is released, so watches are updated even
			// when saving failed.
			if (isEnabled && !invalidKey) IxreLixPackage.watch.addAll();
			else IxreLixPackage.watch.removeAll();
		}

		/// <summary>
		/// Loads the file into the statics under the mutex. A missing file leaves every static at
		/// its current value.
		/// </summary>
		public static void readSettings() {
			lockSettings();
			try {
				StreamReader sr = null;
				try {
					try {
						// FileNotFoundException is an IOException. Returning still runs the
						// finally, so the mutex is released.
						sr = new StreamReader(filePath);
					}
					catch (IOException) {
						return; // Don't panic if there's no settings file
					}
					XmlSerializer xs = new XmlSerializer(typeof(_Settings));
					_Settings settings = (_Settings)xs.Deserialize(sr);
					sr.Close();
					sr = null;
					key = settings.key.Replace(KeyChecker.decodeString(@"Bg.."), "").Replace(KeyChecker.decodeString(@"Aw.."), KeyChecker.decodeString(@"BgM."));
					isFirstRun = settings.isFirstRun;
					isEnabled = settings.isEnabled;
					showRawPointers = settings.showRawPointers;
					done086Upgrade = settings.done086Upgrade;
					done095Upgrade = settings.done095Upgrade;
					// Width is floored at 8; a stored 3 becomes 8.
					maxWidth = Math.Max(8, settings.maxWidth);
					limitDecimals = settings.limitDecimals;
					limitDecimalsTo = settings.limitDecimalsTo;
					hoverPopups = settings.hoverPopups;
					// When popups share a scope and identifier, the last one read wins.
					pinnedPopups.Clear();
					foreach (PinnedPopup popup in settings.pinnedPopups) {
						if (!pinnedPopups.ContainsKey(popup.scope)) pinnedPopups[popup.scope] = new Dictionary<string, PinnedPopup>();
						pinnedPopups[popup.scope][popup.identifier] = popup;
					}
					substitutions = settings.substitutions;
					accessors = settings.accessors;
					formats = settings.formats;

					// Must be taken before the populate calls below, which set both upgrade flags
					// to true.
					bool regenerate = !done086Upgrade || !done095Upgrade;
					if (!done095Upgrade && maxWidth == 15) maxWidth = 20; // Some people never get rid of the old default!
					// The fix helpers only rewrite entries while their upgrade flag is still
					// false, so these calls must come before anything else sets the flags.
					populateAccessorLookup();
					populateFormatLookup();
					checkIfLicensed();
					// The mutex is re-entrant on the same thread, so the nested lock in
					// writeSettings does not deadlock.
					if (regenerate) writeSettings();
				}
				finally {
					if (sr != null) sr.Close();
					unlockSettings();
				}
			}
			catch (Exception e) {
				System.Windows.Forms.MessageBox.Show(e.Message, KeyChecker.decodeString(@"Pm dta 2JaZxlC Z2 V i Z14ZUFptXGE."));
			}
		}

		public static void forceRegenerateAll() { licenseBalance = 0; }

		/// <summary>
		/// Acts only on a change. With a valid key the flag changes but watches stay as they are
		/// until writeSettings.
		/// </summary>
		public static void setIsEnabled(bool isEnabled) { 
			if (Settings.isEnabled != isEnabled) {
				Settings.isEnabled = isEnabled;
				if (Settings.invalidKey) IxreLixPackage.watch.removeAll();
			}
		}

		/// <summary>
		/// Keeps rows with length to length + optional items; length 1 with optional 2 keeps rows
		/// of 1–3. The row objects are shared, not copied, so in-place edits reach the stored
		/// settings.
		/// </summary>
		public static List<List<string>> filter(List<List<string>> setting, int length, int optional) {
			List<List<string>> result = new List<List<string>>();
			foreach (List<string> line in setting) if (line.Count >= length && line.Count <= length + optional) result.Add(line);
			return result;
		}

		public static void setSubstitutions(List<List<string>> newSubstitutions) {
			Settings.substitutions = newSubstitutions;
			IxreLixPackage.watch.containersChanged();
		}

		public static void setAccessors(List<List<string>> newAccessors) {
			Settings.accessors = newAccessors;
			populateAccessorLookup();
			IxreLixPackage.watch.containersChanged();
		}

		/// <summary>
		/// Tries the exact type first, then the text before the first '&lt;', so
		/// "vector&lt;int&gt;" falls back to "vector". Returns null if neither matches.
		/// </summary>
		public static string getAccessorTypeKey(string type, string accessor) {
			string result;
			if (!accessorLookup.TryGetValue(type + KeyChecker.decodeString(@"M w..") + accessor, out result)) {
				int genericStart = type.IndexOf('<');
				if (genericStart > 0) {
					string genericType = type.Substring(0, genericStart);
					accessorLookup.TryGetValue(genericType + KeyChecker.decodeString(@"Mw..") + accessor, out result);
				}
			}
			return result;
		}

		public static bool isPinnedAccessor(string accessor) { return pinnedAccessors.Contains(accessor); }

		/// <summary>
		/// Only three-item rows count. A later row with the same type and accessor overwrites an
		/// earlier one.
		/// </summary>
		private static void populateAccessorLookup() {
			accessorLookup.Clear();
			pinnedAccessors.Clear();
			foreach (List<string> line in filter(accessors, 3, 0)) {
				// Rewritten in place so the upgraded string is what gets saved.
				line[2] = fixAccessorString(line[2]);
				accessorLookup[line[0] + KeyChecker.decodeString(@"Mw..") + line[1]] = line[2];
				pinnedAccessors.Add(line[1]);
			}
			done095Upgrade = true;
		}

		public static void setFormats(List<List<string>> newFormats) {
			Settings.formats = newFormats;
			populateFormatLookup();
			IxreLixPackage.watch.containersChanged();
		}

		public static string getFormatTypeKey(string type, bool isFullValue) {
			string result;
			Dictionary<string,string> lookup = isFullValue ? fullFormatLookup : formatLookup;
			if (!lookup.TryGetValue(type, out result)) {
				int genericStart = type.IndexOf('<');
				if (genericStart > 0) {
					string genericType = type.Substring(0, genericStart);
					lookup.TryGetValue(genericType, out result);
				}
			}
			return result;
		}

		private static void populateFormatLookup() {
			formatLookup.Clear();
			fullFormatLookup.Clear();
			foreach (List<string> line in filter(formats, 1, 2)) {
				string type = line[0].Replace(KeyChecker.decodeString(@"GQ.."), "");
				// A one-item row gets an empty short format appended in place. Only rows with a
				// third item reach the full lookup.
				if (line.Count == 1) line.Add(""); else line[1] = fixFormatString(line[1]);
				formatLookup[type] = line[1];
				if (line.Count >= 3) fullFormatLookup[type] = line[2];
			}
			done086Upgrade = true;
		}

		/// <summary>
		/// One-time rewrite of pre-upgrade formats; this does nothing once done086Upgrade is true.
		/// </summary>
		private static string fixFormatString(string format) {
			if (!done086Upgrade) {
				format = replaceSumsPattern.Replace(format, KeyChecker.decodeString(@"Ax0qAg.."));
				format = replaceLoadsOfDecimalsPattern.Replace(format, KeyChecker.decodeString(@"V XQ."));
				format = replaceNineDecimalsPattern.Replace(format, KeyChecker.decodeString(@"VXY."));
				format = format.Replace(KeyChecker.decodeString(@"Aw.."), KeyChecker.decodeString(@"d A..")).Replace(KeyChecker.decodeString(@"Ag.."), KeyChecker.decodeString(@"d g.."));
			}
			return format;
		}

		private static string fixAccessorString(string accessor) {
			// An accessor that already contains the marker is left alone, so it is never wrapped
			// twice.
			if (!done095Upgrade && accessor.IndexOf(KeyChecker.decodeString(@"dA..")) == -1) accessor = KeyChecker.decodeString(@"d A..") + accessor + KeyChecker.decodeString(@"dg..");
			return accessor;
		}

		/// <summary>
		/// When licensed, this only clears invalidKey. Otherwise update spends at most one day per
		/// calendar day, and message may reread settings and show a reminder.
		/// </summary>
		public static void checkTrialKey(bool update, bool message) {
			if (isLicensed) { invalidKey = false; return; }
			DateTime now = DateTime.Now;
			if (trialValueName == null) {
				trialKey = trialBase1 + trialBase2 + trialBase3 + trialBase4 + trialBase5 + trialBase6 + trialBase7 + trialBase8 + trialBase9 + trialBaseA;
				trialValueName = trialBaseB + trialBaseC + trialBaseD + trialBaseE + trialBaseF + trialBaseG + trialBaseH + trialBaseI; 
			}
			if (trialDaysLeft == 999) {
				// The registry value holds days × 1979 plus base-date ticks. The default gives
				// 63328 / 1979 = 32 days, based today.
				string defaultText = 63328.ToString() + KeyChecker.decodeString(@"X w..") + now.Ticks.ToString();
				string itemText = (string)Microsoft.Win32.Registry.GetValue(trialKey, trialValueName, defaultText);
				string[] items = itemText.Split('f');
				if (items.Length != 2) items = new string[] { 63328.ToString(), now.Ticks.ToString() };
				trialDaysLeft = Int32.Parse(items[0]) / 1979;
				trialDaysBaseDate = new DateTime(Int64.Parse(items[1]));
			}
			// Spends a day when the date differs from the base, or while still at 32, so the first
			// run counts at once. Stops at zero. For example, 31 days is stored as 61349.
			if (update && trialDaysLeft != 0) if (trialDaysLeft == 32 || now.Year != trialDaysBaseDate.Year || now.DayOfYear != trialDaysBaseDate.DayOfYear) { 
				trialDaysBaseDate = now;
				trialDaysLeft--;
				string newItemText = (trialDaysLeft * 1979).ToString() + KeyChecker.decodeString(@"Xw..") + trialDaysBaseDate.Ticks.ToString();
				Microsoft.Win32.Registry.SetValue(trialKey, trialValueName, newItemText);
			}
			if (message || trialDaysLeft == 0) {
				// Rereading lets a key saved to the file license the add-in before the trial is
				// judged over.
				readSettings();
				if (isLicensed) { invalidKey = false; return; }
			}
			// A stored 11 gives daysLeft 10, which triggers a reminder.
			int daysLeft = Math.Max(0, trialDaysLeft - 1);
			bool reminderNeeded = message && (daysLeft == 10 || daysLeft == 5 || daysLeft <= 2);
			if (reminderNeeded) StatusBarWatcher.show(new TrialReminder(trialDaysLeft));
			invalidKey = trialDaysLeft == 0;
		}

		/// <summary>
		/// Sets the licence flags and text from the key; it never touches invalidKey.
		/// </summary>
		private static void checkIfLicensed() {
			string validDescription;
			string licensePrompt;
			string groupID;
			if (KeyChecker.checkKey(Settings.key, out validDescription, out licensePrompt, out groupID)) {
				Settings.isLicensed = true;
				Settings.licenseDescription = KeyChecker.decodeString(@"RWJcX md sXl0 ZbWgZ") + validDescription;
				Settings.keyPrompt = licensePrompt;
			}
			else {
				Settings.isLicensed = false;
				Settings.licenseDescription = KeyChecker.decodeString(@"T WtiW mUZ ZWJcX mdsXhkhX GV iXGQZb WgZXm dtXms ZZWJcXmdsXhlkXnIi");
				Settings.keyPrompt = KeyChecker.decodeString(@"IU1 rYlpl GWViXF5nbF4i");
			}
		}

		private static void lockSettings() {
			try {
				// AbandonedMutexException still grants ownership, so it is treated as acquired.
				mutex.WaitOne();
			}
			catch (AbandonedMutexException) {
			}
		}

		/// <summary>
		/// Must be called on the thread that took the lock; ReleaseMutex throws otherwise.
		/// </summary>
		private static void unlockSettings() { mutex.ReleaseMutex(); }
	}
}
