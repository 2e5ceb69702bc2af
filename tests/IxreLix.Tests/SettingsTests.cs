/*
 * Checks the settings that the package keeps in static fields of Settings: a round trip through
 * the settings file, the width rules applied on loading, the row filter, the on/off switch and the
 * accessor upgrade. Each test sets the static fields it needs and, where later tests read them,
 * puts them back in a finally block, since every test shares one Settings state. Save and Load run
 * inside CloseFormsWhile so that any message box they open is closed and cannot block the test
 * thread.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.Debugger.Interop;
using Xunit;
using static IxreLix.Tests.TestSupport;

namespace IxreLix.Tests
{
	/// <summary>
	/// The settings tables and the settings file. The file's licence check cannot pass here
	/// (its key is a resource under a hidden name), so Save and Load end in the code's own error
	/// box, which the tests close.
	/// </summary>
	public class SettingsTests
	{
		static string SettingsPath
		{
			// Reads the private static path by reflection so the tests can check for the file and
			// delete it.
			get { return (string)typeof(Settings).GetField("settingsPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
		}

		static List<string> Row(params string[] cells)
		{
			return new List<string>(cells);
		}

		[Fact]
		public void SavedSettingsLoadBack()
		{
			EnsurePackage();
			try
			{
				Settings.maxWidth = 33;
				Settings.hoverPopups = false;
				Settings.limitDecimalsTo = 2;
				Settings.formats = new List<List<string>> { Row("Point", "({x}, {y})") };
				Settings.accessors = new List<List<string>> { Row("Point", "Length", "{x}") };
				Settings.pinnedPopups.Clear();
				Settings.pinnedPopups["a.cs::F"] = new Dictionary<string, PinnedPopup>
				{
					{ "x", new PinnedPopup() { scope = "a.cs::F", identifier = "x", x = 1, y = 2, width = 300, height = 100 } },
					{ "y", new PinnedPopup() { scope = "a.cs::F", identifier = "y", x = 5, y = 6, width = 300, height = 100 } },
				};
				// The values set above differ from the ones set below, so each assertion after
				// Load can only pass if the value came from the file.
				CloseFormsWhile(Settings.Save);
				Assert.True(File.Exists(SettingsPath));

				// Different values put back before loading, so that Load must overwrite every one
				// of them.
				Settings.maxWidth = 20;
				Settings.hoverPopups = true;
				Settings.limitDecimalsTo = 4;
				Settings.formats = new List<List<string>>();
				Settings.accessors = new List<List<string>>();
				Settings.pinnedPopups.Clear();
				CloseFormsWhile(Settings.Load);

				Assert.Equal(33, Settings.maxWidth);
				Assert.False(Settings.hoverPopups);
				Assert.Equal(2, Settings.limitDecimalsTo);
				Assert.Equal("({x}, {y})", Settings.GetFormat("Point", false));
				Assert.Equal("{x}", Settings.GetAccessor("Point", "Length"));
				// The popups come back in the order they were added: x, then y.
				Assert.Equal(new[] { "x", "y" }, new List<string>(Settings.pinnedPopups["a.cs::F"].Keys).ToArray());
				Assert.Equal(6, Settings.pinnedPopups["a.cs::F"]["y"].y);
			}
			finally
			{
				// Removes the file and restores the values, so no later test loads this one's
				// settings.
				File.Delete(SettingsPath);
				Settings.maxWidth = 20;
				Settings.hoverPopups = true;
				Settings.limitDecimalsTo = 4;
				Settings.pinnedPopups.Clear();
			}
		}

		/// <summary>
		/// Each case is the saved width, the upgrade flag and the width after loading. A saved 5
		/// with the upgrade done loads as 8. A saved 15 loads as 20 while the upgrade is not done,
		/// and stays 15 once it is.
		/// </summary>
		[Theory]
		[InlineData(5, true, 8)]
		[InlineData(15, false, 20)]
		[InlineData(15, true, 15)]
		public void LoadRaisesANarrowWidthAndUpgradesTheOldDefault(int saved, bool upgraded, int loaded)
		{
			EnsurePackage();
			try
			{
				Settings.maxWidth = saved;
				Settings.done095Upgrade = upgraded;
				CloseFormsWhile(Settings.Save);
				CloseFormsWhile(Settings.Load);
				Assert.Equal(loaded, Settings.maxWidth);
			}
			finally
			{
				File.Delete(SettingsPath);
				Settings.maxWidth = 20;
			}
		}

		[Fact]
		public void WithoutAFileLoadKeepsTheSettings()
		{
			// With no file to read, Load opens no form and leaves the width it found in memory.
			File.Delete(SettingsPath);
			Settings.maxWidth = 27;
			try
			{
				Assert.Empty(CloseFormsWhile(Settings.Load));
				Assert.Equal(27, Settings.maxWidth);
			}
			finally
			{
				Settings.maxWidth = 20;
			}
		}

		[Fact]
		public void FilterRowsKeepsTheRowsOfTheGivenLengths()
		{
			var table = new List<List<string>> { Row(), Row("a"), Row("a", "b"), Row("a", "b", "c"), Row("a", "b", "c", "d") };
			// With arguments 1 and 2, rows of lengths 1, 2 and 3 are kept. With 3 and 0, only the
			// row of length 3 is kept.
			Assert.Equal(new[] { 1, 2, 3 }, Settings.FilterRows(table, 1, 2).ConvertAll(row => row.Count).ToArray());
			Assert.Equal(new[] { 3 }, Settings.FilterRows(table, 3, 0).ConvertAll(row => row.Count).ToArray());
			// The input table still holds all five rows, so the filter returned a new list.
			Assert.Equal(5, table.Count);
		}

		class Display : IWatchDisplay
		{
			public int removals;
			public bool WantsLocals() { return false; }
			public void OnExpressionsDirty(uint LineNumber, uint Column, IDebugExpressionContext2 expressionContext, LocalVariable[] localVariables) { }
			public void OnExitBreakMode() { }
			public void RemoveAllTags() { removals++; }
			public void HardReset() { }
		}

		[Fact]
		public void TurningTheValuesOffRemovesThemFromEveryDisplay()
		{
			EnsurePackage();
			var display = new Display();
			IxreLixPackage.Instance.RegisterDisplay("toggle.cs", display);
			// The trial flag is saved and cleared so that the switch is not blocked by an expired
			// trial.
			var trialExpired = Settings.trialExpired;
			Settings.trialExpired = false;
			Settings.isEnabled = true;
			try
			{
				Settings.SetEnabled(false);
				Assert.Equal(1, display.removals);
				Settings.SetEnabled(true);
				// Turning the values back on removes no tags, so the count stays at one.
				Assert.Equal(1, display.removals);
			}
			finally
			{
				IxreLixPackage.Instance.UnregisterDisplay("toggle.cs");
				Settings.trialExpired = trialExpired;
				Settings.isEnabled = true;
			}
		}

		[Fact]
		public void OnAFirstRunTheRulesAreKeptAsGiven()
		{
			EnsurePackage();
			File.Delete(SettingsPath);
			// The settings of a fresh start, with no file to load.
			typeof(Settings).TypeInitializer.Invoke(null, null);
			CloseFormsWhile(Settings.Load);
			// After a fresh start and a load with no file, the rule is stored unchanged.
			Settings.SetAccessors(new List<List<string>> { Row("T", "n", "x") });
			Assert.Equal("x", Settings.GetAccessor("T", "n"));
		}

		[Fact]
		public void AnOldAccessorIsUpgradedOnce()
		{
			EnsurePackage();
			Settings.done095Upgrade = false;
			Settings.SetAccessors(new List<List<string>> { Row("T", "n", "x") });
			// While the upgrade flag is false, the first call wraps the rule's expression between
			// two decoded strings.
			var upgraded = Protection.Decode("dA..") + "x" + Protection.Decode("dg..");
			Assert.Equal(upgraded, Settings.GetAccessor("T", "n"));
			// A second call keeps the rule as given, because the first call marked the upgrade as
			// done.
			Settings.SetAccessors(new List<List<string>> { Row("T", "n", "x") });
			Assert.Equal("x", Settings.GetAccessor("T", "n"));
		}
	}
}
