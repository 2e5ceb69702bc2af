using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;
using static IxreLix.Tests.TestSupport;

namespace IxreLix.Tests
{
	/// <summary>
	/// The crash report. The dialog runs on its own STA thread; the tests drive it there and
	/// close the message boxes it opens.
	/// </summary>
	public class CrashDlgTests : IDisposable
	{
		readonly IWebProxy proxy = WebRequest.DefaultWebProxy;

		public CrashDlgTests()
		{
			CrashDlg.suppressDlgs = false;
		}

		public void Dispose()
		{
			foreach (var dialog in OpenForms().OfType<CrashDlg>())
				dialog.Invoke((Action)dialog.Close);
			WaitUntil(() => !OpenForms().OfType<CrashDlg>().Any());
			CrashDlg.suppressDlgs = false;
			WebRequest.DefaultWebProxy = proxy;
		}

		static Exception Chain()
		{
			try
			{
				try
				{
					throw new InvalidOperationException("inner failure");
				}
				catch (Exception inner)
				{
					throw new ApplicationException("outer failure", inner);
				}
			}
			catch (Exception outer)
			{
				return outer;
			}
		}

		static CrashDlg WaitForDialog(int milliseconds = 10000)
		{
			return (CrashDlg)WaitForForm(form => form is CrashDlg, milliseconds);
		}

		static string Report(CrashDlg dialog)
		{
			return (string)dialog.Invoke((Func<string>)(() => Field<TextBox>(dialog, "tbExText").Text));
		}

		static void Click(CrashDlg dialog, string button, string name = null)
		{
			dialog.BeginInvoke((Action)(() =>
			{
				if (name != null)
					Field<TextBox>(dialog, "tbName").Text = name;
				Field<Button>(dialog, button).PerformClick();
			}));
		}

		[Fact]
		public void ReportsTheExceptionChainTheEnvironmentAndTheRecentLog()
		{
			new Logger();
			Logger.Write("step before the failure");
			IxreLixPackage.ShowExceptionMsg(Chain());
			var dialog = WaitForDialog();
			var report = Report(dialog);
			Assert.Contains("ApplicationException", report);
			Assert.Contains("InvalidOperationException", report);
			Assert.True(report.IndexOf("outer failure") < report.IndexOf("inner failure"));
			Assert.Contains(nameof(Chain), report);
			Assert.Contains(EnvInfo.GetErrorDescSuffix(), report);
			Assert.Contains("step before the failure", report);

			Click(dialog, "btnCopyErr", "Ann");
			Assert.True(WaitUntil(() => (bool)dialog.Invoke((Func<bool>)(() => Clipboard.GetText().EndsWith("Ann")))));
			Assert.StartsWith(report, (string)dialog.Invoke((Func<string>)Clipboard.GetText));
		}

		[Fact]
		public void SendPostsTheReportAndClosesOnTheReceipt()
		{
			using (var server = new CrashReportServer())
			{
				WebRequest.DefaultWebProxy = new WebProxy(server.Address);
				CrashDlg.Show(Chain());
				var dialog = WaitForDialog();
				var report = Report(dialog);
				var boxes = CloseFormsWhile(() =>
				{
					Click(dialog, "btnSend", "Ann");
					WaitUntil(() => !OpenForms().Contains(dialog));
				});
				Assert.Single(boxes);
				Assert.DoesNotContain(dialog, OpenForms());
				var fields = server.Reports.Single();
				var values = fields.AllKeys.Select(key => fields[key]).ToList();
				Assert.Contains(report, values);
				Assert.Contains("Ann", values);
			}
		}

		[Fact]
		public void AFailedSendKeepsTheDialogOpen()
		{
			// A port that nothing listens on.
			var unused = new TcpListener(IPAddress.Loopback, 0);
			unused.Start();
			var port = ((IPEndPoint)unused.LocalEndpoint).Port;
			unused.Stop();
			WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port + "/");
			CrashDlg.Show(Chain());
			var dialog = WaitForDialog();
			var boxes = CloseFormsWhile(() =>
			{
				Click(dialog, "btnSend");
				WaitUntil(() => OpenForms().Any(form => !(form is CrashDlg)));
				WaitUntil(() => OpenForms().All(form => form is CrashDlg));
			});
			Assert.Single(boxes);
			Assert.Contains(dialog, OpenForms());
		}

		[Fact]
		public void OnceTurnedOffNoMoreReportsAreShown()
		{
			CrashDlg.Show(new Exception("first"));
			var dialog = WaitForDialog();
			dialog.Invoke((Action)(() => Field<CheckBox>(dialog, "cbSuppressDlgs").Checked = true));
			Click(dialog, "btnClose");
			Assert.True(WaitUntil(() => IxreLixPackage.exception_encountered));
			Assert.True(WaitUntil(() => !OpenForms().Contains(dialog)));
			CrashDlg.Show(new Exception("second"));
			Assert.Null(WaitForDialog(1000));
		}

		[Fact]
		public void AFatalReportTurnsTheExtensionOffAtOnce()
		{
			CrashDlg.ShowFatal(new Exception("fatal"));
			Assert.True(IxreLixPackage.exception_encountered);
			var dialog = WaitForDialog();
			var box = (CheckBox)dialog.Invoke((Func<CheckBox>)(() => Field<CheckBox>(dialog, "cbSuppressDlgs")));
			Assert.True((bool)dialog.Invoke((Func<bool>)(() => box.Checked && !box.Enabled)));
			CrashDlg.Show(new Exception("later"));
			Assert.Single(OpenForms().OfType<CrashDlg>());
		}
	}
}
