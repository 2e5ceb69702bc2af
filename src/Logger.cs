/*
 * Thread-shared in-memory log. The most recently constructed Logger becomes the static target, and
 * the static methods do nothing or return decoded fallback text until one exists. Each entry
 * records a timestamp, a sequence number within that timestamp, the managed thread ID and the
 * text. The queue is trimmed one entry per add once it exceeds 10000.
 */
using System;
using System.Threading;
using System.Collections.Concurrent;
namespace IxreLix
{
	internal class Logger
	{
		static Logger instance;
		
		int sequence = 1;
		string lastTimestamp = "";
		ConcurrentQueue<string> entries = new ConcurrentQueue<string>();
		public Logger()
		{
			instance = this;
		}
		
		
		public static void Write(string text)
		{
			if (instance != null)
				instance.Add(text);
		}
		
		
		public static string GetAll()
		{
			if (instance != null)
				return instance.AllText();
			return Protection.Decode("RWhgYF 5rGW5n Wm9 aYmVaW2VeJw..");
		}
		
		
		public static string GetRecent()
		{
			if (instance != null)
				return instance.RecentText();
			return Protection.Decode("R WhgYF5r GW5 n Wm9aYmVaW2VeJw..");
		}

		
		void Add(string text)
		{			
			// This check runs outside the lock and drops at most one old entry per call, so the
			// count hovers just above 10000.
			if (instance.entries.Count > 10000)
			{
				string old;
				instance.entries.TryDequeue(out old);
			}
			
			lock (entries)
			{
				var now = DateTime.Now.ToString(Protection.Decode("cn JyciZGRiZ dXTN BQTN mZjNsbA.."));
				// The sequence restarts at 1 whenever the formatted timestamp text changes, which
				// orders entries that share a timestamp.
				sequence = (now == lastTimestamp ? sequence + 1 : 1);
				var threadID = Thread.CurrentThread.ManagedThreadId;
				instance.entries.Enqueue(string.Format(Protection.Decode("d Cl2IXQq diIZ VHQrdl YzGXQsdg.."), now, sequence, threadID, text));
				lastTimestamp = now;
			}
		}
		
		
		string AllText() { return string.Join(Protection.Decode("B gM."), entries.ToArray()); }
		
		
		/// <summary>
		/// Returns at most the newest 500 entries, oldest first.
		/// </summary>
		string RecentText()
		{
			var arr = entries.ToArray();
			var len = Math.Min(500, arr.Length);
			return string.Join(Protection.Decode("BgM."), arr, arr.Length - len, len);
		}
	}
}
