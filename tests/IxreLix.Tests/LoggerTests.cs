using System.Threading;
using Xunit;

namespace IxreLix.Tests
{
	/// <summary>
	/// The debug log.
	/// </summary>
	public class LoggerTests
	{
		[Fact]
		public void WritesEntriesInOrderWithTheirThread()
		{
			new Logger();
			Logger.Write("first entry");
			Logger.Write("second entry");
			var all = Logger.GetAll();
			Assert.True(all.IndexOf("first entry") < all.IndexOf("second entry"));
			Assert.Contains(Thread.CurrentThread.ManagedThreadId.ToString(), all);
			Assert.EndsWith("second entry", Logger.GetRecent());
		}

		[Fact]
		public void KeepsTheLast10001EntriesAndShowsTheLast500()
		{
			new Logger();
			for (int i = 0; i < 10100; i++)
				Logger.Write("<" + i + ">");
			var all = Logger.GetAll();
			// Of 10100 entries the first 99, <0> to <98>, are dropped, leaving 10001; the recent
			// text is the last 500, <9600> to <10099>.
			Assert.DoesNotContain("<98>", all);
			Assert.Contains("<99>", all);
			var recent = Logger.GetRecent();
			Assert.DoesNotContain("<9599>", recent);
			Assert.Contains("<9600>", recent);
			Assert.Contains("<10099>", recent);
		}

		[Fact]
		public void TheRecentEntriesOfTheOlderLogCanBeReadWhileAnotherThreadWrites()
		{
			new DebugLog();
			DebugLog.Write("entry");
			var writing = true;
			// The writer runs until the finally clears the flag, so every read overlaps writes;
			// Volatile makes the stop visible to it.
			var writer = new Thread(() =>
			{
				while (Volatile.Read(ref writing))
					DebugLog.Write("entry");
			});
			writer.Start();
			try
			{
				for (int i = 0; i < 500; i++)
					Assert.EndsWith("entry", DebugLog.GetRecent());
			}
			finally
			{
				Volatile.Write(ref writing, false);
				writer.Join();
			}
		}
	}
}
