/*
 * Holds the extension's user settings as static state, stores them as XML in the user's
 * application-data folder, and tracks the license and trial period. Load and Save both run under a
 * named system mutex. Load deserializes a _Settings object, copies its fields out, rebuilds the
 * accessor and format lookups, checks the license, and saves back if one-time upgrades ran. The
 * Set methods replace a table, rebuild its lookup and refresh watches through IxreLixPackage.
 * CheckTrial keeps a day count in the registry and stops counting once a valid key is present.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;


namespace IxreLix
{
	class Settings
	{
		static string settingsPath;

		public static string key;
		public static bool isFirstRun;
		public static bool isEnabled;
		public static bool showRawPointers;
		public static bool done086Upgrade;
		public static bool done095Upgrade;
		public static int maxWidth;
		public static bool limitDecimals;
		public static int limitDecimalsTo;
		public static bool hoverPopups;
		public static List<List<string>> substitutions;
		public static List<List<string>> accessors;
		public static HashSet<string> accessorNames;
		/// <summary>
		/// Keyed by type name, a separator and accessor name; BuildAccessors rebuilds it from
		/// accessors.
		/// </summary>
		public static Dictionary<string, string> accessorLookup;
		public static List<List<string>> formats;
		/// <summary>
		/// Both format maps are keyed by type name and rebuilt by BuildFormats; the full map only
		/// gets rows that have a third column.
		/// </summary>
		public static Dictionary<string, string> shortFormats;
		public static Dictionary<string, string> fullFormats;
		/// <summary>
		/// Maps scope to identifier to popup; Save flattens it, and Load rebuilds it from each
		/// popup's own scope and identifier.
		/// </summary>
		public static ConcurrentDictionary<string, Dictionary<string, PinnedPopup>> pinnedPopups;
		public static bool trialExpired;
		public static bool isLicensed;
		public static bool licenseFlag;
		public static string licenseDescription;
		public static string licenseNumber;

		/// <summary>
		/// These pieces are joined into the registry key and value name only on the first
		/// CheckTrial.
		/// </summary>
		static string registryKeyPart1;
		static string registryKeyPart2;
		static string registryKeyPart3;
		static string registryKeyPart4;
		static string registryKeyPart5;
		static string registryKeyPart6;
		static string registryKeyPart7;
		static string registryKeyPart8;
		static string registryKeyPart9;
		static string registryKeyPart10;
		static string registryValuePart1;
		static string registryValuePart2;
		static string registryValuePart3;
		static string registryValuePart4;
		static string registryValuePart5;
		static string registryValuePart6;
		static string registryValuePart7;
		static string registryValuePart8;
		static string registryKey;
		static string registryValueName;
		static DateTime lastCheckTime;
		static DateTime lastTrialDay;
		/// <summary>
		/// The value 999 means the count has not yet been read from the registry.
		/// </summary>
		public static int trialDaysLeft;
		public static int checkCount;
		/// <summary>
		/// The mutex is named, so every process that opens it with the same name shares it.
		/// </summary>
		static Mutex settingsMutex;
		static Regex upgradeFormatRegex1;
		static Regex upgradeFormatRegex2;
		static Regex upgradeFormatRegex3;

		static Settings()
		{
			settingsPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
				+ Path.DirectorySeparatorChar.ToString()
				+ Protection.Decode("Pmdt a2JaZxl CZ2V i Z14 ZUFptXGE.")
				+ Path.DirectorySeparatorChar.ToString()
				+ Protection.Decode("Pmdta2JaZ0JnZWJn Xl Bab Vxh TF5 tbWJnYGwncWZl");
			key = "";
			isFirstRun = true;
			isEnabled = true;
			showRawPointers = false;
			// Both upgrade flags default to true, so a fresh install skips the upgrades; a loaded
			// file overrides them.
			done086Upgrade = true;
			done095Upgrade = true;
			maxWidth = 20;
			limitDecimals = false;
			limitDecimalsTo = 4;
			hoverPopups = true;
			substitutions = new List<List<string>>();
			accessors = new List<List<string>>();
			accessorNames = new HashSet<string>();
			accessorLookup = new Dictionary<string, string>();
			formats = new List<List<string>>();
			shortFormats = new Dictionary<string, string>();
			fullFormats = new Dictionary<string, string>();
			pinnedPopups = new ConcurrentDictionary<string, Dictionary<string, PinnedPopup>>();
			trialExpired = false;
			isLicensed = false;
			licenseFlag = false;
			licenseDescription = Protection.Decode("TWti WmUZZWJcXmdsX h k hXGViXGQZb WgZX m dt XmsZZWJ cXmdsXhlkXnIi");
			licenseNumber = Protection.Decode("IU1rYlpl GWViXF5nbF4i");
			registryKeyPart1 = Protection.Decode("QUQ,Ul g8Tk tLPkdNWE5 MPks.");
			registryKeyPart2 = Protection.Decode("VQ..");
			registryKeyPart3 = Protection.Decode("TGhf bXBaa14.");
			registryKeyPart4 = Protection.Decode("V Q..");
			registryKeyPart5 = Protection.Decode("R mJca2h saF9t");
			registryKeyPart6 = Protection.Decode("V Q..");
			registryKeyPart7 = Protection.Decode("U G Jn XWhwbA..");
			registryKeyPart8 = Protection.Decode("VQ..");
			registryKeyPart9 = Protection.Decode("PG5ra15nbQ..");
			registryKeyPart10 = Protection.Decode("T 1 5r bGJoZw..");
			registryValuePart1 = Protection.Decode("dCo.");
			registryValuePart2 = Protection.Decode("LC0wXFwp");
			registryValuePart3 = Protection.Decode("LiY vMQ..");
			registryValuePart4 = Protection.Decode("LS4mLTA.");
			registryValuePart5 = Protection.Decode("MFwmW 14.");
			registryValuePart6 = Protection.Decode("KS kmWis.");
			registryValuePart7 = Protection.Decode("XS0vXCteWzA.");
			registryValuePart8 = Protection.Decode("Mi92");
			registryKey = null;
			registryValueName = null;
			lastCheckTime = DateTime.Now.Subtract(new TimeSpan(6, 0, 0));
			lastTrialDay = new DateTime(2000, 1, 1);
			trialDaysLeft = 999;
			checkCount = 0;
			settingsMutex = new Mutex(false, Protection.Decode("Pm dt a2 J aZ0JnZWJ nXlBa bV xhWExebW1iZ2BsWEZubV5x"));
			upgradeFormatRegex1 = new Regex(Protection.Decode("VXQh VFd0d lYkIlV2"));
			upgradeFormatRegex2 = new Regex(Protection.Decode("ITg1 G lVVInQ."));
			upgradeFormatRegex3 = new Regex(Protection.Decode("I Tg1Gl VVInY."));
		}

		/// <summary>
		/// The argument is ignored; the signature fits a Func&lt;string, Dictionary&lt;string,
		/// PinnedPopup&gt;&gt;, such as a GetOrAdd value factory.
		/// </summary>
		public static Dictionary<string, PinnedPopup> CreatePopupDictionary(string unusedKey)
		{
			return new Dictionary<string, PinnedPopup>();
		}

		public static void Save()
		{
			Lock();
			try
			{
				StreamWriter w = null;
				try
				{
					string dir = Path.GetDirectoryName(settingsPath);
					if (!Directory.Exists(dir))
						Directory.CreateDirectory(dir);
					w = new StreamWriter(settingsPath);
					var s = new _Settings();
					s.key = key;
					// The saved file always records isFirstRun as false.
					s.isFirstRun = false;
					s.isEnabled = isEnabled;
					s.showRawPointers = showRawPointers;
					s.done086Upgrade = done086Upgrade;
					s.done095Upgrade = done095Upgrade;
					s.maxWidth = maxWidth;
					s.limitDecimals = limitDecimals;
					s.limitDecimalsTo = limitDecimalsTo;
					s.hoverPopups = hoverPopups;
					// Popups from all scopes go into one flat list; each popup's own scope and
					// identifier let Load rebuild the map.
					foreach (var kvp in pinnedPopups)
						foreach (var kvp2 in kvp.Value)
							s.pinnedPopups.Add(kvp2.Value);
					s.substitutions = substitutions;
					s.accessors = accessors;
					s.formats = formats;
					var serializer = new XmlSerializer(typeof(_Settings));
					serializer.Serialize(w, s);
					w.Close();
					w = null;
					// The license is checked again after writing, so a newly entered key takes
					// effect at once.
					CheckLicense();
				}
				finally
				{
					if (w != null)
						w.Close();
					Unlock();
				}
			}
			catch (Exception x)
			{
				MessageBox.Show(x.Message, Protection.Decode("Pmdta 2JaZx lCZ2ViZ14ZUFptXGE."));
			}
			// Watches are switched on or off even when writing failed.
			if (isEnabled && !trialExpired)
				IxreLixPackage.Instance.EnableWatches();
			else
				IxreLixPackage.Instance.DisableWatches();
		}

		public static void Load()
		{
			Lock();
			try
			{
				// Read settings

				StreamReader r = null;
				try
				{
					try
					{
						r = new StreamReader(settingsPath);
					}
					catch (IOException)
					{
						// A missing or unreadable file keeps the current values; the finally block
						// still releases the mutex.
						return;
					}
					var serializer = new XmlSerializer(typeof(_Settings));
					var s = (_Settings)serializer.Deserialize(r);
					r.Close();
					r = null;

					// The stored key has one sequence removed and another rewritten before it is
					// checked.
					key = s.key.Replace(Protection.Decode("Bg.."), "").Replace(Protection.Decode("Aw.."), Protection.Decode("BgM."));
					isFirstRun = s.isFirstRun;
					isEnabled = s.isEnabled;
					showRawPointers = s.showRawPointers;
					done086Upgrade = s.done086Upgrade;
					done095Upgrade = s.done095Upgrade;
					// Widths under 8 are raised to 8; a stored 5 loads as 8.
					maxWidth = Math.Max(8, s.maxWidth);
					limitDecimals = s.limitDecimals;
					limitDecimalsTo = s.limitDecimalsTo;
					hoverPopups = s.hoverPopups;
					pinnedPopups.Clear();
					foreach (var p in s.pinnedPopups)
					{
						if (!pinnedPopups.ContainsKey(p.scope))
							pinnedPopups[p.scope] = new Dictionary<string, PinnedPopup>();
						pinnedPopups[p.scope][p.identifier] = p;
					}
					substitutions = s.substitutions;
					accessors = s.accessors;
					formats = s.formats;

					// Run upgrade tasks

					bool save = !done086Upgrade || !done095Upgrade;
					// A stored width of exactly 15 in a file where this upgrade has not run
					// becomes 20.
					if (!done095Upgrade && maxWidth == 15)
						maxWidth = 20;
					BuildAccessors();
					BuildFormats();
					CheckLicense();
					// Save takes the mutex again; a Mutex can be re-entered by the thread that
					// owns it, and each WaitOne is matched by its own release.
					if (save)
						Save();
				}
				finally
				{
					if (r != null)
						r.Close();
					Unlock();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, Protection.Decode("Pmd t a2JaZ xlCZ2 ViZ1 4ZUFptXGE."));
			}
		}

		public static void ResetCheckCount()
		{
			checkCount = 0;
		}

		public static void SetEnabled(bool isEnabled)
		{
			// Watches are touched only when the value actually changes.
			if (Settings.isEnabled != isEnabled)
			{
				Settings.isEnabled = isEnabled;
				if (isEnabled && !trialExpired)
					IxreLixPackage.Instance.EnableWatches();
				else
					IxreLixPackage.Instance.DisableWatches();
			}
		}

		/// <summary>
		/// Keeps rows whose column count is from length to length plus optional; with (1, 2), rows
		/// of 1, 2 or 3 columns pass and empty rows are dropped.
		/// </summary>
		public static List<List<string>> FilterRows(List<List<string>> setting, int length, int optional)
		{
			var output = new List<List<string>>();
			foreach (var l1 in setting)
				if (l1.Count >= length && l1.Count <= length + optional)
					output.Add(l1);
			return output;
		}

		public static void SetSubstitutions(List<List<string>> newSubstitutions)
		{
			substitutions = newSubstitutions;
			IxreLixPackage.Instance.RefreshWatches();
		}

		public static void SetAccessors(List<List<string>> newAccessors)
		{
			accessors = newAccessors;
			BuildAccessors();
			IxreLixPackage.Instance.RefreshWatches();
		}

		/// <summary>
		/// On a miss, a generic type is looked up again by the text before '&lt;', so
		/// "Map&lt;int,int&gt;" falls back to "Map"; the result is null when both lookups fail.
		/// </summary>
		public static string GetAccessor(string type, string accessor)
		{
			string name;
			if (!accessorLookup.TryGetValue(type + Protection.Decode("Mw..") + accessor, out name))
			{
				int genericStart = type.IndexOf('<');
				// The check is greater than zero, so a name that starts with '<' is not cut down
				// to an empty base.
				if (genericStart > 0)
				{
					string baseType = type.Substring(0, genericStart);
					accessorLookup.TryGetValue(baseType + Protection.Decode("Mw..") + accessor, out name);
				}
			}
			return name;
		}

		public static bool IsAccessor(string accessor)
		{
			return accessorNames.Contains(accessor);
		}

		static void BuildAccessors()
		{
			accessorLookup.Clear();
			accessorNames.Clear();
			// Only rows with exactly three columns count, and row[2] is rewritten in place, so the
			// upgraded value stays in accessors and is saved later.
			foreach (var row in FilterRows(accessors, 3, 0))
			{
				row[2] = UpgradeAccessor(row[2]);
				accessorLookup[row[0] + Protection.Decode("Mw..") + row[1]] = row[2];
				accessorNames.Add(row[1]);
			}
			done095Upgrade = true;
		}

		public static void SetFormats(List<List<string>> newFormats)
		{
			formats = newFormats;
			BuildFormats();
			IxreLixPackage.Instance.RefreshWatches();
		}

		public static string GetFormat(string type, bool isFullValue)
		{
			string format;
			var lookup = isFullValue ? fullFormats : shortFormats;
			if (!lookup.TryGetValue(type, out format))
			{
				int genericStart = type.IndexOf('<');
				if (genericStart > 0)
				{
					string baseType = type.Substring(0, genericStart);
					lookup.TryGetValue(baseType, out format);
				}
			}
			return format;
		}

		static void BuildFormats()
		{
			shortFormats.Clear();
			fullFormats.Clear();
			// Rows of one to three columns count, and their type text has one substring removed.
			foreach (var row in FilterRows(formats, 1, 2))
			{
				string type = row[0].Replace(Protection.Decode("GQ.."), "");
				// A one-column row gets an empty second column, which changes the stored list
				// itself, so its short format is empty.
				if (row.Count == 1)
					row.Add("");
				else
					row[1] = UpgradeFormat(row[1]);
				shortFormats[type] = row[1];
				if (row.Count >= 3)
					fullFormats[type] = row[2];
			}
			done086Upgrade = true;
		}

		static string UpgradeFormat(string format)
		{
			// Rewrites apply only while done086Upgrade is still false, which holds during
			// BuildFormats until its loop ends.
			if (!done086Upgrade)
			{
				format = upgradeFormatRegex1.Replace(format, Protection.Decode("Ax0 qAg.."));
				format = upgradeFormatRegex2.Replace(format, Protection.Decode("VXQ."));
				format = upgradeFormatRegex3.Replace(format, Protection.Decode("V XY."));
				format = format.Replace(Protection.Decode("Aw.."), Protection.Decode("d A..")).Replace(Protection.Decode("Ag.."), Protection.Decode("dg.."));
			}
			return format;
		}

		static string UpgradeAccessor(string accessor)
		{
			// Before the upgrade, an accessor without the marker gets wrapped in the two fixed
			// strings; one that already has it is kept.
			if (!done095Upgrade && accessor.IndexOf(Protection.Decode("dA..")) == -1)
				accessor = Protection.Decode("d A..") + accessor + Protection.Decode("dg..");
			return accessor;
		}

		public static void CheckTrial(bool update, bool message)
		{
			// A valid license ends the check and clears the expired state.
			if (isLicensed)
			{
				trialExpired = false;
				return;
			}
			DateTime now = DateTime.Now;
			if (registryValueName == null)
			{
				registryKey = registryKeyPart1 + registryKeyPart2 + registryKeyPart3 + registryKeyPart4 + registryKeyPart5
					+ registryKeyPart6 + registryKeyPart7 + registryKeyPart8 + registryKeyPart9 + registryKeyPart10;
				registryValueName = registryValuePart1 + registryValuePart2 + registryValuePart3 + registryValuePart4
					+ registryValuePart5 + registryValuePart6 + registryValuePart7 + registryValuePart8;
			}
			// The stored value is read only once per process; a missing or malformed value starts
			// a fresh count dated now.
			if (trialDaysLeft == 999)
			{
				string defaultValue = 63328.ToString() + Protection.Decode("X w..") + now.Ticks.ToString();
				string stored = (string)Registry.GetValue(registryKey, registryValueName, defaultValue);
				string[] parts = stored.Split('f');
				if (parts.Length != 2)
					parts = new string[] { 63328.ToString(), now.Ticks.ToString() };
				// The first part is the day count times 1979; the default 63328 gives 63328 / 1979
				// = 32.
				trialDaysLeft = int.Parse(parts[0]) / 1979;
				lastTrialDay = new DateTime(long.Parse(parts[1]));
			}
			// A count of 32 is always spent on the first update, and after that at most one day
			// goes per calendar day; the count never drops below zero.
			if (update && trialDaysLeft != 0 &&
				(trialDaysLeft == 32 || now.Year != lastTrialDay.Year || now.DayOfYear != lastTrialDay.DayOfYear))
			{
				lastTrialDay = now;
				trialDaysLeft--;
				// The count is stored scaled again; 31 days become 31 * 1979 = 61349.
				string value = (trialDaysLeft * 1979).ToString() + Protection.Decode("Xw..") + lastTrialDay.Ticks.ToString();
				Registry.SetValue(registryKey, registryValueName, value);
			}
			if (message || trialDaysLeft == 0)
			{
				// Settings are reloaded, which checks the key again, so a license entered
				// elsewhere clears the trial.
				Load();
				if (isLicensed)
				{
					trialExpired = false;
					return;
				}
			}
			// Reminders show when the shown count reaches 10, 5, or 2 or fewer; a trialDaysLeft of
			// 11 gives 10 and shows one.
			int daysLeft = Math.Max(0, trialDaysLeft - 1);
			if (message && (daysLeft == 10 || daysLeft == 5 || daysLeft <= 2))
				Helpers.ShowModal(new TrialReminder(trialDaysLeft));
			trialExpired = trialDaysLeft == 0;
		}

		static void CheckLicense()
		{
			string name, num, error;
			// On failure the description and number go back to the default unlicensed text.
			if (Protection.CheckKey(key, out name, out num, out error))
			{
				isLicensed = true;
				licenseDescription = Protection.Decode("RWJcXmdsXl0ZbWgZ") + name;
				licenseNumber = num;
				return;
			}
			isLicensed = false;
			licenseDescription = Protection.Decode("TWtiW mUZZWJcXmds XhkhXGViXGQ ZbWg ZXmdtXmsZZWJcXmds XhlkXnIi");
			licenseNumber = Protection.Decode("IU1 rYlpl GW ViXF 5nbF4i");
		}

		static void Lock()
		{
			try
			{
				// AbandonedMutexException still gives this thread ownership, so it is ignored and
				// the caller goes on holding the mutex.
				settingsMutex.WaitOne();
			}
			catch (AbandonedMutexException)
			{
			}
		}

		static void Unlock()
		{
			// This must pair with each Lock on the same thread, since only the owning thread can
			// release the mutex.
			settingsMutex.ReleaseMutex();
		}
	}
}
