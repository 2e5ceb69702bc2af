// Stand-in for the crash report server, which cannot be had: a small HTTP server on 127.0.0.1
// that takes the reports the crash dialog posts, keeps their fields, and answers each with a
// numbered receipt. A test points WebRequest.DefaultWebProxy at it, so the dialog's own URL stays.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace IxreLix.Tests
{
	class CrashReportServer : IDisposable
	{
		readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		readonly List<NameValueCollection> reports = new List<NameValueCollection>();

		public CrashReportServer()
		{
			listener.Start();
			var thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
		}

		public Uri Address
		{
			get { return new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"); }
		}

		/// <summary>
		/// The fields of each report received so far.
		/// </summary>
		public List<NameValueCollection> Reports
		{
			get { lock (reports) return new List<NameValueCollection>(reports); }
		}

		void Serve()
		{
			try
			{
				while (true)
					using (var client = listener.AcceptTcpClient())
						Answer(client.GetStream());
			}
			catch (SocketException)
			{
				// The listener was stopped.
			}
			catch (ObjectDisposedException)
			{
			}
		}

		void Answer(NetworkStream stream)
		{
			var encoding = Encoding.GetEncoding(1252);
			var header = new StringBuilder();
			while (!header.ToString().EndsWith("\r\n\r\n"))
			{
				int b = stream.ReadByte();
				if (b < 0)
					return;
				header.Append((char)b);
			}
			int length = 0;
			foreach (var line in header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
				if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
					length = int.Parse(line.Substring(15).Trim());
			var body = new byte[length];
			for (int read = 0; read < length; )
			{
				int n = stream.Read(body, read, length - read);
				if (n <= 0)
					return;
				read += n;
			}
			int number;
			lock (reports)
			{
				reports.Add(HttpUtility.ParseQueryString(encoding.GetString(body), encoding));
				number = reports.Count;
			}
			// The dialog closes on a reply that starts with the words it expects of a receipt.
			var receipt = encoding.GetBytes(Protection.Decode("PGtabGEZa15paGttGWteXF5ib15d") + " #" + number);
			var answer = encoding.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + receipt.Length + "\r\nConnection: close\r\n\r\n");
			stream.Write(answer, 0, answer.Length);
			stream.Write(receipt, 0, receipt.Length);
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
