/*
 * Collects debug lines, each tagged with a timestamp, a same-timestamp counter and the thread id,
 * in an in-memory queue that static methods reach. The most recently constructed DebugLog becomes
 * the shared instance. Until one exists, Write does nothing and both getters return a fixed
 * decoded string.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
namespace IxreLix {
 internal class DebugLog {
 private static DebugLog instance;
 /// <summary>
 /// Counts entries that share one timestamp string, and restarts at 1 whenever the timestamp
 /// changes.
 /// </summary>
 private int sameTimestampCount=1;
 private string lastTimestamp="";
 private ConcurrentQueue<string> entries=new ConcurrentQueue<string>();
 public DebugLog() {
 instance=this;
 }
 public static void Write(string text) {
 if (instance!=null) {
 instance.Append(text);
 }
 }
 public static string GetAll() {
 if (instance!=null) {
 return instance.JoinAll();
 }
 return Licensing.DecodeString("RWhgYF5 rGW5nWm9aYmVa W 2VeJw..");
 }
 public static string GetRecent() {
 if (instance!=null) {
 return instance.JoinRecent();
 }
 return Licensing.DecodeString("RWhg Y F5rGW5nWm9aYmV aW 2VeJw..");
 }
 private void Append(string text) {
 // Once the count exceeds 10000, each append first drops the oldest entry.
 if (instance.entries.Count>10000) {
 string dropped;
 instance.entries.TryDequeue(out dropped);
 }
 lock (entries) {
 string timestamp=DateTime.Now.ToString(Licensing.DecodeString("c nJyciZGRiZdXTNBQTNmZjNsbA.."));
 sameTimestampCount=timestamp==lastTimestamp ? sameTimestampCount+1 : 1;
 int threadId=Thread.CurrentThread.ManagedThreadId;
 instance.entries.Enqueue(String.Format(Licensing.DecodeString("dCl2 IXQqd iIZVHQrdlYzGXQsdg.."),timestamp,sameTimestampCount,threadId,text));
 lastTimestamp=timestamp;
 }
 }
 private string JoinAll() {
 return String.Join(Licensing.DecodeString("BgM."), entries.ToArray());
 }
 private string JoinRecent() {
 string[] lines=entries.ToArray();
 // With 1200 entries, count is 500 and the join starts at index 700. With 300 entries, it starts
 // at index 0.
 var count=Math.Min(500,lines.Length);
 return String.Join(Licensing.DecodeString("BgM."), lines, lines.Length-count, count);
 }
 }
}
