using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio.Text;

namespace IxreLix.Tests
{
	static class TestSupport
	{
		/// <summary>
		/// Settings reaches the package through Instance; here the package object exists but no
		/// shell sites it.
		/// </summary>
		public static void EnsurePackage()
		{
			if (IxreLixPackage.Instance == null)
				new IxreLixPackage();
		}

		/// <summary>
		/// The open forms of every thread. Another thread may open or close one meanwhile.
		/// </summary>
		public static List<Form> OpenForms()
		{
			while (true)
			{
				try
				{
					var forms = new List<Form>();
					foreach (Form form in Application.OpenForms)
						forms.Add(form);
					return forms;
				}
				catch (InvalidOperationException)
				{
				}
			}
		}

		public delegate string TokenFeed(string token, string className, string nextToken, string nextClassName, out int backtrack, out int overhang);

		/// <summary>
		/// Feeds a line token by token as ValueTagger does and returns the expressions found, each
		/// with its overhang when there is one ("list.Count()|1"). The feed is ExpressionAccumulator
		/// unless another scanner is given.
		/// </summary>
		public static List<string> Expressions(string line, string contentType, TokenFeed feed = null)
		{
			var snapshot = new TextSnapshot(line);
			var tokens = new LineTokenizer(snapshot.GetLineFromLineNumber(0), new Classifier(contentType), contentType);
			feed = feed ?? new ExpressionAccumulator().ProcessToken;
			var found = new List<string>();
			for (int j = 0; j < tokens.Count; j++)
			{
				SnapshotPoint start, end;
				string token, className, nextToken, nextClassName;
				tokens.GetToken(j, out start, out end, out token, out className, out nextToken, out nextClassName);
				int backtrack, overhang;
				var expression = feed(token, className, nextToken, nextClassName, out backtrack, out overhang);
				if (expression != "")
				{
					j -= backtrack;
					found.Add(overhang == 0 ? expression : expression + "|" + overhang);
				}
			}
			return found;
		}

		public static T Field<T>(object owner, string name)
		{
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		/// <summary>
		/// Waits until a form that matches has its window, or returns null after the timeout.
		/// </summary>
		public static Form WaitForForm(Func<Form, bool> match, int milliseconds = 10000)
		{
			for (var waited = 0; waited < milliseconds; waited += 50)
			{
				foreach (var form in OpenForms())
					if (match(form) && form.IsHandleCreated)
						return form;
				Thread.Sleep(50);
			}
			return null;
		}

		public static bool WaitUntil(Func<bool> condition, int milliseconds = 15000)
		{
			for (var waited = 0; waited < milliseconds; waited += 50)
			{
				if (condition())
					return true;
				Thread.Sleep(50);
			}
			return condition();
		}

		/// <summary>
		/// Runs the action on this thread while a watcher closes every form that opens and is not
		/// open already, such as a message box or a dialog shown modally. Returns the forms closed.
		/// </summary>
		public static List<Form> CloseFormsWhile(Action action)
		{
			var before = OpenForms();
			var closed = new List<Form>();
			var done = false;
			var watcher = new Thread(() =>
			{
				while (!Volatile.Read(ref done))
				{
					foreach (var form in OpenForms())
						if (!before.Contains(form) && !closed.Contains(form) && form.IsHandleCreated && form.Visible)
						{
							closed.Add(form);
							form.BeginInvoke((Action)form.Close);
						}
					Thread.Sleep(50);
				}
			});
			watcher.Start();
			try
			{
				action();
			}
			finally
			{
				Volatile.Write(ref done, true);
				watcher.Join();
			}
			return closed;
		}
	}
}
