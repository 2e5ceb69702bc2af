/*
 * Checks the trial count that Settings.CheckTrial keeps in a registry value. Store writes that
 * value as if an earlier session had left it, using the key and value names that Settings builds
 * on its first check. The test then runs CheckTrial and reads the days left, the expiry flag and
 * any reminder it shows.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Xunit;
using static IxreLix.Tests.TestSupport;

namespace IxreLix.Tests
{
	/// <summary>
	/// The trial, counted in the registry (Mono keeps it under the temporary $HOME).
	/// </summary>
	public class TrialTests
	{
		static string Registry(string field)
		{
			// The names are built on the first check.
			Settings.CheckTrial(false, false);
			// The key and value names are read from private static fields by reflection.
			return (string)typeof(Settings).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		}

		/// <summary>
		/// The count a session that ran on lastDay left behind, and a new session.
		/// </summary>
		static void Store(int days, DateTime lastDay)
		{
			// The stored text is the day count times 1979, then "f", then the ticks of the last
			// day counted. For 20 days this gives "39580f" followed by the ticks.
			Microsoft.Win32.Registry.SetValue(Registry("registryKey"), Registry("registryValueName"), (days * 1979) + "f" + lastDay.Ticks);
			// A value CheckTrial never produces, so every assertion sees a newly computed count.
			Settings.trialDaysLeft = 999;
		}

		[Fact]
		public void CountsTheTrialDownOnceADay()
		{
			Store(20, DateTime.Now.AddDays(-1));
			Settings.CheckTrial(true, false);
			Assert.Equal(19, Settings.trialDaysLeft);
			Settings.CheckTrial(true, false);
			// A second check on the same day does not count another day.
			Assert.Equal(19, Settings.trialDaysLeft);
			Assert.False(Settings.trialExpired);
			// A new session reads what the last one stored.
			Settings.trialDaysLeft = 999;
			Settings.CheckTrial(false, false);
			Assert.Equal(19, Settings.trialDaysLeft);
		}

		[Theory]
		[InlineData(null)]
		[InlineData("garbage")]
		public void AMissingOrUnreadableCountStartsTheTrial(string stored)
		{
			var key = Registry("registryKey");
			var name = Registry("registryValueName");
			// The hive name before the first backslash is dropped, and the rest is opened under
			// CurrentUser.
			using (var subKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key.Substring(key.IndexOf('\\') + 1)))
				if (stored == null)
					subKey.DeleteValue(name, false);
				else
					subKey.SetValue(name, stored);
			Settings.trialDaysLeft = 999;
			Settings.CheckTrial(true, false);
			Assert.Equal(31, Settings.trialDaysLeft);
		}

		[Fact]
		public void TheTrialExpiresAtZeroAndStaysExpired()
		{
			Store(1, DateTime.Now.AddDays(-1));
			Settings.CheckTrial(true, false);
			Assert.Equal(0, Settings.trialDaysLeft);
			Assert.True(Settings.trialExpired);
			Store(0, DateTime.Now.AddDays(-3));
			// A count of 0 stored three days ago stays at 0 rather than going negative.
			Settings.CheckTrial(true, false);
			Assert.Equal(0, Settings.trialDaysLeft);
			Assert.True(Settings.trialExpired);
		}

		[Theory]
		[InlineData(12, true)]
		[InlineData(13, false)]
		[InlineData(7, true)]
		[InlineData(3, true)]
		public void RemindsTenAndFiveDaysBeforeTheEndAndOnTheLastDays(int stored, bool reminded)
		{
			Store(stored, DateTime.Now.AddDays(-1));
			// Reminders are modal forms, so they are collected as CloseFormsWhile closes them.
			var shown = CloseFormsWhile(() => Settings.CheckTrial(true, true)).OfType<TrialReminder>().ToList();
			Assert.Equal(reminded ? 1 : 0, shown.Count);
			// The message shows the count after today's day is taken off, for example 11 when 12
			// was stored.
			if (reminded)
				Assert.Contains((stored - 1).ToString(), shown[0].lblMessage.Text);
		}
	}
}
