/*
 * Turns an exception into a plain-text report and shows it in a form where the user can copy it,
 * POST it to a web endpoint, or close it. Show and ShowFatal log a line and pass to
 * HandleException, which checks the static suppressDlgs flag and captures the calling thread's id
 * and stack. It then builds the dialog and runs it on a new STA thread. The constructor walks the
 * InnerException chain, formats each stack frame, and appends environment info and recent log text
 * into tbExText, which the button handlers later read back. suppressDlgs is shared by every
 * dialog: a fatal report sets it, and Send or Close set it when the checkbox is ticked, after
 * which further reports are dropped.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;


namespace IxreLix
{
	/// <summary>
	/// Dialog that shows crash info to the user (which the user has the choice of sending)
	/// </summary>
	class CrashDlg : Form
	{
		/// <summary>
		/// Once true, HandleException(Exception, bool) returns without building a dialog. No code
		/// in this class sets it back to false.
		/// </summary>
		public static bool suppressDlgs = false;

		/// <summary>
		/// Windows-1252, used both to encode the POST body and to decode the server reply, so the
		/// two sides agree on bytes.
		/// </summary>
		const int CODE_PAGE = 1252;

		System.ComponentModel.IContainer components;
		System.Windows.Forms.Label label1;
		System.Windows.Forms.Label label2;
		System.Windows.Forms.LinkLabel lblSendTroubleUrl;
		System.Windows.Forms.Label label4;
		System.Windows.Forms.Button btnCopyErr;
		System.Windows.Forms.Button btnSend;
		System.Windows.Forms.Label lbl1;
		System.Windows.Forms.TextBox tbExText;
		System.Windows.Forms.CheckBox cbSuppressDlgs;
		System.Windows.Forms.Button btnClose;
		System.Windows.Forms.Label label6;
		System.Windows.Forms.Label label7;
		System.Windows.Forms.TextBox tbName;
		System.Windows.Forms.Label label8;
		System.Windows.Forms.TextBox tbEmailAddr;
		System.Windows.Forms.Label label9;
		System.Windows.Forms.PictureBox pbMsgImg;
		System.Windows.Forms.PictureBox pbErrImg;

		/// <summary>
		/// ANSI ShellExecute from shell32, used by the link label to hand a URL to the shell.
		/// </summary>
		[DllImport("shell32.dll", EntryPoint = "ShellExecuteA")]
		public static extern IntPtr ShellExecuteA(IntPtr hwnd, string operation, string file, string paramaters, string directory, int showCmd);

		delegate void CreateDlgHandler(Exception e, StackTrace parentStack, string crashingThreadName, bool isFatal);
		delegate void HandleExceptionHandler(Exception e, bool isFatal, StackTrace parentStack, string crashingThreadName);

		////////////////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Shows a message saying that dialogs are suppressed (if suppressDlgs is set) and returns 
		/// whether dialogs are suppressed.
		/// </summary>
		public static bool CheckSuppressDlgs()
		{
			// The message box appears only when suppressed. The return value lets a caller skip
			// its own dialog as well.
			if ( suppressDlgs )
				MessageBox.Show(Protection.Decode("Pmd ta 2J aZxlCZ 2 ViZ14 ZUFptXGEZYVpsGW xuX19ea 1 5dG VoZ X1 ptWmUZ XG t abGEn GR l SaG4gZWUZZ15eXRlt aBlrX mx tWm ttGU9 i bG5aZRl MbW5d YmgZW1 5faGt eGXJ obhlcWmc ZbmxeG T5 nbWtiWmcZQmdlYmdeGVBabVxhGVpgWmJnJw.."),
					Protection.Decode("S15sbVprbRlrXm puYmteXQ.."), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return suppressDlgs;
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Shows a dialog box which allows the user to send stack trace/exception info.
		/// </summary>
		public static void Show(Exception e)
		{
			Logger.Write(Protection.Decode("TGFocDx rWmxhPWJaZWhgWEdoZz9abVplISI."));

			// Non-fatal, so suppressDlgs stays as it is and later exceptions can still produce
			// dialogs.
			HandleException(e, /*isFatal*/false);
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Shows a dialog box which allows the user to send stack trace/exception info.
		/// </summary>
		public static void ShowFatal(Exception e)
		{
			Logger.Write(Protection.Decode("TGFoc DxrW mxhPWJaZWhgWD9abVplISI."));

			HandleException(e, /*isFatal*/true);
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		static void HandleException(Exception e, bool isFatal)
		{
			if ( !suppressDlgs )					// if this exception has not already been reported...
			{
				if ( isFatal )
					suppressDlgs = true;			// ...suppress this and all subsequent exceptions

				// Read here, on the thread that hit the exception, because the dialog itself runs
				// on a different thread.
				string crashingThreadName = Thread.CurrentThread.ManagedThreadId.ToString();
				StackTrace parentStack = new StackTrace(/*skipFrameCnt:*/ 3, /*fileInfo:*/ true);
					// The default, zero, is "start at the location from which the current System.Diagnostics.StackTrace was constructed."
					// Skipping 3 frames starts at the caller of the methods that create/populate this object.

				HandleException(e, isFatal, parentStack, crashingThreadName);
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		/// <summary>
		/// Called by Show() when crash info should be displayed.
		/// </summary>
		static void HandleException(Exception e, bool isFatal, StackTrace parentStack, string crashingThreadName)
		{
			// All report formatting happens in the constructor, before the form is shown.
			CrashDlg c = new CrashDlg(e, parentStack, crashingThreadName);

			if ( isFatal )
			{
				// A fatal report has already set suppressDlgs, so the checkbox is forced on and
				// locked to match that state.
				c.cbSuppressDlgs.Checked = true;
				c.cbSuppressDlgs.Enabled = false;
				c.cbSuppressDlgs.Text = Protection.Decode("Pmdta 2JaZ xlCZ2ViZ14ZUFptXGEZcGJl ZR l naHA ZW14ZXWJsWltlX l 0Z X2hr G W1hY mwZbF 5sbGJoZx khW 15cWm 5sXhlt YV4ZXGtab GEZcFpsGVoZX1ptWmUZaGdeIg..");
			}

			// WinForms controls and Clipboard.SetText need an STA thread, which is why the form
			// gets its own thread.
			AuxWin.RunFormOnNewStaTherad(c);
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		protected CrashDlg(Exception e, StackTrace parentStack, string crashingThreadName)
		{
			InitializeComponent();

			// curExIdx caps the walk at 10 iterations, so a very deep or cyclic InnerException
			// chain still ends; with 12 nested exceptions only the first 10 appear.
			int curExIdx = 0;
			string exText = "";
			for ( ; e != null && curExIdx < 10 ; curExIdx++ )
			{
				// Each exception is formatted inside its own try, so a failure adds an error line
				// instead of losing the whole report.
				try
				{
					// Log info about this exception:
					exText += e.Source + Protection.Decode("G V xabmxeXRlaZx lecVxeaW1iaGcZIQ..") + e.GetType().Name
+ 
Protection.Decode
(


"IjMZ"




)

+ e.Message
+ 
Protection.Decode
(


"BgM."




)

;

					// Get the basic stack for this exception
					StackTrace exStackTrc = new StackTrace(e, /*fileInfo:*/true);

					// Retrieve the WRONG stack (uhg)
					//  (I feel like there MUST be a way to fix this without messing with Exception objects, but
					//   none has presented itself)
					List<StackFrame> wrongFrames = new List<StackFrame>(exStackTrc.GetFrames() ?? new StackFrame[0]);
					// StackTrace.GetFrames returns null when there are no frames, as for an
					// exception that was never thrown, and AddRange(null) would throw. The
					// caller's frames are appended to every exception in the chain, not just the
					// outermost.
					if ( parentStack.FrameCount > 0 )
						wrongFrames.AddRange(parentStack.GetFrames());		// append caller stack

					// Log the StackTrace info from the current exception
					foreach ( StackFrame frameWithBogusInfo in wrongFrames )
					{
						// Per-frame try: if GetMethod yields null or reflection throws, only this
						// frame is replaced by an error line.
						try
						{
							MethodBase frameMethod = frameWithBogusInfo.GetMethod();
							ParameterInfo[] paramInfos = frameMethod.GetParameters();

							string parms = "";
							// Each parameter renders as its type name then its name. The separator
							// is added only while the index is below Length-1, so three parameters
							// get two separators.
							for ( int parmDisplayIdx = 0 ; parmDisplayIdx < paramInfos.Length ; parmDisplayIdx++ )
							{
								ParameterInfo parm = paramInfos[parmDisplayIdx];
								parms += parm.ParameterType.Name
									+ 
Protection.Decode
(


"GQ.."




)

 + parm.Name;

								if ( parmDisplayIdx < paramInfos.Length-1 )
									parms +=
Protection.Decode
(


"JRk."




)

;
							}

							// Stays empty when the frame has no file information, such as when no
							// symbol file is loaded, so the line then starts at the type name.
							string uselessFilePath = "";
							if ( frameWithBogusInfo.GetFileName() != null )
								uselessFilePath = frameWithBogusInfo.GetFileName()
									+ 
Protection.Decode
(


"IQ.."




)

 + frameWithBogusInfo.GetFileLineNumber() 
									+ 
Protection.Decode
(


"IjMZ"




)

;		// This cruft is useless except for the Line Number

							// One line per frame: optional file and line prefix, declaring type,
							// method name, parameter list, then the IL offset formatted with a
							// format string.
							exText += Protection.Decode("GRk ZGQ..") + uselessFilePath
								+ frameMethod.DeclaringType.FullName
								+ 
Protection.Decode
(


"MzM."




)

 + frameMethod.Name
								+ 
Protection.Decode
(


"IQ.."




)

 + parms 
								+ Protection.Decode("IhkkG Slx") + frameWithBogusInfo.GetILOffset().ToString(
Protection.Decode
(


"cQ.."




)

)
								+ 
Protection.Decode
(


"BgM."




)

;
						}
						catch ( Exception errDuringDispFn )
						{
							// Stands in for the frame that failed, giving the exception type and
							// message that occurred while formatting it.
							exText += Protection.Decode("GRk ZG SFMX lxo Z11 aa3 IZXnFcXm ltYmhnGSFiZ2deayIzGQ..") + errDuringDispFn.GetType().Name
								+ 
Protection.Decode
(


"Mxk."




)

 + errDuringDispFn.Message 
								+ 
Protection.Decode
(


"IgYD"




)

;
						}
					}

					// end of record for this exception's stack data
					exText +=
Protection.Decode
(


"BgM."




)

;

					// Reached only when formatting succeeded. If it fails, the catch below runs
					// without advancing e, so the same exception is retried until the 10-iteration
					// cap ends the loop.
					e = e.InnerException;
				}
				catch ( Exception errWhileLogSingleE )
				{
					exText += 
Protection.Decode
(


"I"
+ " Uxe"
+ " XG hn"
+ "XVprch"
+ "lecVx"
+ " eaW 1"
+ " i"
+ "a G"
+ " cZI"
+ " W"
+ "hubV5r"
+ "IjMZ"




)

+ errWhileLogSingleE.GetType().Name
						+ Protection.Decode("M xk.") + errWhileLogSingleE.Message
						+ 
Protection.Decode
(


"IgYD"




)

;
				}
			}

			// Environment details and recent log text are appended once, after the whole chain.
			exText += Protection.Decode("BgM6 W 2hu bRk,Z 21rYlpnGUJ nZWJn XhlQWm1 cYTMGAw..") + EnvInfo.GetErrorDescSuffix();

			exText += Protection.Decode("B gNLXl xeZ20Z XV5bbmAZZWhgGV 5nbWtiXmwzBgM.") + Logger.GetRecent();

			// tbExText holds the report that both the copy and send handlers read, so any edits
			// the user makes are what gets copied or sent.
			tbExText.Text = exText;
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		void btnSend_Click(object sender, EventArgs ev)
		{
			// The checkbox only takes effect when the user sends or closes, not when it is ticked.
			if ( cbSuppressDlgs.Checked )
				suppressDlgs = true;

			btnSend.Text = Protection.Decode("TF5 nX WJ nYCcnJw..");
			// The request below blocks the UI thread, so the new button caption is painted now or
			// it would not appear until the request finishes.
			btnSend.Refresh();

			try
			{
				// An empty name is replaced with a fixed placeholder. The check is against ""
				// only, so whitespace is sent as typed.
				string name = tbName.Text == "" ? 
Protection.Decode
(


"I"
+ " WdoZ1"
+ "4i"




)

 : tbName.Text;
				string email = tbEmailAddr.Text == "" ? 
Protection.Decode
(


"IWd"
+ "oZ1"
+ "4i"




)

 : tbEmailAddr.Text;

				// The body is a form-urlencoded string in which each field value is UrlEncode'd
				// separately.
				string textToSend = Protection.Decode("XW5maTY.") + HttpUtility.UrlEncode(tbExText.Text);
				textToSend += Protection.Decode("H15mWmJl Ng..") + HttpUtility.UrlEncode(name);
				textToSend += Protection.Decode("H1x oZmZ eZ21sNg..") + HttpUtility.UrlEncode(email);
				// ContentLength comes from this byte array, not from the string length.
				byte[] textBytes = Encoding.GetEncoding(CODE_PAGE).GetBytes(textToSend);

				HttpWebRequest req = (HttpWebRequest) WebRequest.Create(Protection.Decode("YW1taT MoKF5nb WtiWmcnXGhmKFxgYiZ bYm coXGtabGEnaXI."));
				req.Method = Protection.Decode("SUhMTQ..");
				// 18 seconds. A timeout surfaces as a WebException caught below.
				req.Timeout = 18*1000;
				req.ContentType = Protection.Decode("WmlpZWJc Wm1iaGcocSZwcHAmX2hrZiZ u a 2VeZ1xoXV5d");
				req.ContentLength = textBytes.Length;
				// The body must be fully written and the stream closed before GetResponse sends
				// the request.
				Stream postBodyStm = req.GetRequestStream();
				postBodyStm.Write(textBytes, 0, textBytes.Length);
				postBodyStm.Close();

				// A non-success HTTP status also throws WebException here, so those cases go to
				// the warning path as well.
				HttpWebResponse res = (HttpWebResponse) req.GetResponse();
				Encoding resCode = Encoding.GetEncoding(CODE_PAGE);
				StreamReader resReader = new StreamReader(res.GetResponseStream(), resCode);
				string resTxt = resReader.ReadToEnd();
				res.Close();
				resReader.Close();

				MessageBox.Show(resTxt, Protection.Decode("Pmdt a2JaZxlCZ2ViZ1 4Z UFptXGE."), MessageBoxButtons.OK, MessageBoxIcon.Information);
				// The dialog closes only if the reply starts with a specific prefix. Any other
				// reply leaves it open so the user can retry or copy.
				if ( resTxt.StartsWith(Protection.Decode("PGtab GEZ a15paGtt GWteXF5ib15d")) )
					Close();
			}
			catch ( WebException )
			{
				// Only WebException is caught. The dialog stays open, while any other exception
				// escapes this handler.
				MessageBox.Show(Protection.Decode("T WF ea14Z cFpsGV oZaWtoW2VeZ hlsXmd dYmdgGW 1hXhl c a1p sYRlrXml oa 20ZJhlcaG5 lXRlyaG4Z aWV eWmxeGV5mWmJlGW1hXh lca1psYR lrXmloa20ZYm dsbV5aXSUZWmddG W1hXm cZXGV iXGQ Z G z1 oZyBtGWxeZ10bOBkZTWFaZ2RsGg.."),
					Protection.Decode("Pmdta2JaZ x l CZ2Vi Z14ZUFptXGE."), MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		void btnClose_Click(object sender, EventArgs e)
		{
			if ( cbSuppressDlgs.Checked )
				suppressDlgs = true;

			// Closing without sending still records the checkbox choice above.
			Close();
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		void btnCopyErr_Click(object sender, EventArgs e)
		{
			string s = tbExText.Text;
			// The name is appended only when it is non-blank after Trim. The email field is not
			// included in the copy.
			if ( tbName.Text.Trim() != "" )
				s += 
Protection.Decode
(


"BgM,ZlpiZ"
+ "TMZ"




)

 + tbName.Text.Trim();

			Clipboard.SetText(s);
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		void LinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			LinkLabel linkLbl = (LinkLabel) sender;
			// The URL is built from the link label's current text plus a fixed suffix.
			string url = Protection.Decode("ZlpiZW1o Mw..") + linkLbl.Text + Protection.Decode("OGxuW2NeXG02Pmdta2Ja Zx 4rKUJnZW JnXh4rKVBabV xh HispXGtabGEfW2hdcj ZBYiUeKV0 eKVoeK V0eKVo,Z21rYlpnH ispQmdlYmd e Hi sp UFptXGEe Ky lh WmweKyljbmxtHispX Gt abGFeXT MeKV0eK VoeKV0 e KVo2NjYeKy lJZV5 abF4eKylpWmx tX h4rKW1h Xh4r KVxrWmxhHispX W5maR 4r KWFea14lHil dHila GRk ZG X BibWEeKylaZ 3IeKy l ma G teHis pYm dfa GtmWm1ia G ceKyltYVptHispZmJgYW0eKylhXmVpJx4rKTY2Nh4pXR4pWg..");
			// Show command 4 is SW_SHOWNOACTIVATE, which opens the target without taking focus
			// from this dialog.
			ShellExecuteA(IntPtr.Zero,
Protection.Decode
(


"aGleZw.."




)

, url, "", "", 4);
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		void CrashDlg_Load(object sender, EventArgs e)
		{
			// Clears the initial selection, which HideSelection = false would otherwise leave
			// highlighted.
			tbExText.SelectionStart = 0;
			tbExText.SelectionLength = 0;
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		void CrashDlg_Paint(object sender, PaintEventArgs e)
		{
			// Background painting is delegated to a shared helper. The labels use a transparent
			// BackColor so the gradient shows through.
			AuxWin.DoWhiteToBlueGradient(sender, e);
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		protected override void Dispose(bool disposing)
		{
			// InitializeComponent never assigns components, so it stays null and the base class
			// disposes the child controls.
			if ( disposing && (components != null) )
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		////////////////////////////////////////////////////////////////////////////////////////////////////

		#region Windows Form Designer generated code
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CrashDlg));
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.lblSendTroubleUrl = new System.Windows.Forms.LinkLabel();
			this.label4 = new System.Windows.Forms.Label();
			this.tbExText = new System.Windows.Forms.TextBox();
			this.btnCopyErr = new System.Windows.Forms.Button();
			this.btnSend = new System.Windows.Forms.Button();
			this.lbl1 = new System.Windows.Forms.Label();
			this.cbSuppressDlgs = new System.Windows.Forms.CheckBox();
			this.btnClose = new System.Windows.Forms.Button();
			this.label6 = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.tbName = new System.Windows.Forms.TextBox();
			this.label8 = new System.Windows.Forms.Label();
			this.tbEmailAddr = new System.Windows.Forms.TextBox();
			this.label9 = new System.Windows.Forms.Label();
			this.pbMsgImg = new System.Windows.Forms.PictureBox();
			this.pbErrImg = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pbMsgImg)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbErrImg)).BeginInit();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.label1.BackColor = System.Drawing.Color.Transparent;
			this.label1.Location = new System.Drawing.Point(98, 38);
			this.label1.MinimumSize = new System.Drawing.Size(450, 0);
			this.label1.Name = Protection.Decode("XnFpZVpnWm1 iaGc.");
			this.label1.Size = new System.Drawing.Size(464, 18);
			this.label1.TabIndex = 3;
			this.label1.Text = Protection.Decode("Pmd ta2JaZxlCZ 2V iZ 14ZUFptX GEZYVpsGVxrWmxhX l0 n G RkhPWhnIG0ZcGhra3IZJ hlPYmxuW m UZT G1u XWJoGW JsGWxtYmVlGUhEJyI.");
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.label2.AutoSize = true;
			this.label2.BackColor = System.Drawing.Color.Transparent;
			this.label2.Location = new System.Drawing.Point(98, 60);
			this.label2.Name = Protection.Decode("a W VeWmxePmZaYmUq");
			this.label2.Size = new System.Drawing.Size(462, 13);
			this.label2.TabIndex = 4;
			this.label2.Text = Protection.Decode("O1 5laHA ZYmw ZWh lca1 ps YRldbmZpGW xh a HBiZ 2AZc G Fe a14ZbWF eGVxr Wm xhG WFa aWleZ1 5 dJxkZQl8ZcmhuGVxobmVdGWxeZ10ZYm0 ZbWgZbmwZW3IZXGViXGRiZ2A.");
			// 
			// lblSendTroubleUrl
			// 
			this.lblSendTroubleUrl.AutoSize = true;
			this.lblSendTroubleUrl.BackColor = System.Drawing.Color.Transparent;
			this.lblSendTroubleUrl.LinkColor = System.Drawing.Color.DodgerBlue;
			this.lblSendTroubleUrl.Location = new System.Drawing.Point(198, 86);
			this.lblSendTroubleUrl.Margin = new System.Windows.Forms.Padding(3, 0, 0, 0);
			this.lblSendTroubleUrl.Name = Protection.Decode("Xm ZaYmVF Ymdk");
			this.lblSendTroubleUrl.Size = new System.Drawing.Size(99, 13);
			this.lblSendTroubleUrl.TabIndex = 7;
			this.lblSendTroubleUrl.TabStop = true;
			this.lblSendTroubleUrl.Text = Protection.Decode("XGt abGE5Xmdta2Ja Z ydcaGY.");
			this.lblSendTroubleUrl.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabel_LinkClicked);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.BackColor = System.Drawing.Color.Transparent;
			this.label4.Location = new System.Drawing.Point(98, 86);
			this.label4.Margin = new System.Windows.Forms.Padding(0);
			this.label4.Name = 
Protection.Decode
(


"aW"
+ " VeWm"
+ "xeP"
+ "mZaYmUr"




)

;
			this.label4.Size = new System.Drawing.Size(103, 13);
			this.label4.TabIndex = 6;
			this.label4.Text = Protection.Decode("cmhuGVxo b mVdGV5mWmJlGWJtGW 1oMw..");
			// 
			// tbExText
			// 
			this.tbExText.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tbExText.BackColor = System.Drawing.SystemColors.Window;
			this.tbExText.HideSelection = false;
			this.tbExText.Location = new System.Drawing.Point(101, 109);
			this.tbExText.Multiline = true;
			this.tbExText.Name = 
Protection.Decode
(


"XGtabGE9b"
+ " mZp"




)

;
			this.tbExText.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.tbExText.Size = new System.Drawing.Size(462, 115);
			this.tbExText.TabIndex = 9;
			this.tbExText.WordWrap = false;
			// 
			// btnCopyErr
			// 
			this.btnCopyErr.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btnCopyErr.AutoSize = true;
			this.btnCopyErr.Location = new System.Drawing.Point(98, 395);
			this.btnCopyErr.Name = Protection.Decode("XGhpc j tubW1oZw..");
			this.btnCopyErr.Size = new System.Drawing.Size(159, 23);
			this.btnCopyErr.TabIndex = 15;
			this.btnCopyErr.Text = Protection.Decode("HzxoaXI ZXGt abGEZ XW5 maR ltaB lcZWJpW2haa10.");
			this.btnCopyErr.UseVisualStyleBackColor = true;
			this.btnCopyErr.Click += new System.EventHandler(this.btnCopyErr_Click);
			// 
			// btnSend
			// 
			this.btnSend.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnSend.Font = new System.Drawing.Font(Protection.Decode("RmJca 2 h saF9t G UxaZ 2w ZTF5rYl8."), 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.btnSend.Location = new System.Drawing.Point(485, 395);
			this.btnSend.Name = Protection.Decode("bF5nXTpnXTxlaGxeO25tbWhn");
			this.btnSend.Size = new System.Drawing.Size(79, 23);
			this.btnSend.TabIndex = 0;
			this.btnSend.Text = Protection.Decode("T F 5nXQ..");
			this.btnSend.UseVisualStyleBackColor = true;
			this.btnSend.Click += new System.EventHandler(this.btnSend_Click);
			// 
			// lbl1
			// 
			this.lbl1.AutoSize = true;
			this.lbl1.BackColor = System.Drawing.Color.Transparent;
			this.lbl1.Font = new System.Drawing.Font(Protection.Decode("RmJca2hsaF 9tGUxaZ2wZT F 5rYl8."), 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lbl1.Location = new System.Drawing.Point(117, 15);
			this.lbl1.Name = Protection.Decode("YV5aXWJnYA..");
			this.lbl1.Size = new System.Drawing.Size(58, 17);
			this.lbl1.TabIndex = 2;
			this.lbl1.Text = Protection.Decode("SGEZR2ga");
			// 
			// cbSuppressDlgs
			// 
			this.cbSuppressDlgs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.cbSuppressDlgs.AutoSize = true;
			this.cbSuppressDlgs.BackColor = System.Drawing.Color.Transparent;
			this.cbSuppressDlgs.Location = new System.Drawing.Point(100, 367);
			this.cbSuppressDlgs.Name = Protection.Decode("XmZe a2BeZ1xyTG 1 oaTx hXlxkO2hx");
			this.cbSuppressDlgs.Size = new System.Drawing.Size(449, 17);
			this.cbSuppressDlgs.TabIndex = 14;
			this.cbSuppressDlgs.Text = Protection.Decode("PWJsW lt lXhk,Z21rYlpnGU Jn ZWJnXhlQ Wm1cYRlfa Gs ZbWFibBlsXmxsYm hnGSFcYV5cZ BltYWJsGW JfGX J obi BrXhlg Xm1tYmdgGWteaV 5abV5dGVxrWmxhXmwi");
			this.cbSuppressDlgs.UseVisualStyleBackColor = false;
			// 
			// btnClose
			// 
			this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnClose.Location = new System.Drawing.Point(387, 395);
			this.btnClose.Name = Protection.Decode("XGVobF5QY m 1ha G5 tTF5n XWJnYA..");
			this.btnClose.Size = new System.Drawing.Size(89, 23);
			this.btnClose.TabIndex = 16;
			this.btnClose.Text = Protection.Decode("PWhnIG0ZbF5nX Q..");
			this.btnClose.UseVisualStyleBackColor = true;
			this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
			// 
			// label6
			// 
			this.label6.AutoSize = true;
			this.label6.BackColor = System.Drawing.Color.Transparent;
			this.label6.Location = new System.Drawing.Point(98, 73);
			this.label6.Name = Protection.Decode("ZVpbX mUq");
			this.label6.Size = new System.Drawing.Size(455, 13);
			this.label6.TabIndex = 5;
			this.label6.Text = Protection.Decode("G0xe Z 10bGXBe IF 0ZW14ZZm5cYRl oW2 ViYF5dGhkZQl8ZbF5nX WJ n YBltYV4ZX G tabG EZa15paGt t G V1oXmxnIG0 ZcG hr Z C UZcF4gXR lbXhlvXmtyGWBrWm1eX25lGWJf");
			// 
			// label7
			// 
			this.label7.AutoSize = true;
			this.label7.BackColor = System.Drawing.Color.Transparent;
			this.label7.Location = new System.Drawing.Point(294, 86);
			this.label7.Name = 
Protection.Decode
(


"Z"
+ "V"
+ "pbXm"
+ "Ur"




)

;
			this.label7.Size = new System.Drawing.Size(46, 13);
			this.label7.TabIndex = 8;
			this.label7.Text = Protection.Decode("TW FaZ2R sGg..");
			// 
			// tbName
			// 
			this.tbName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tbName.Location = new System.Drawing.Point(391, 335);
			this.tbName.Name = 
Protection.Decode
(


"XmZaYmVNXn"
+ " FtO2h"
+ "x"




)

;
			this.tbName.Size = new System.Drawing.Size(172, 20);
			this.tbName.TabIndex = 13;
			// 
			// label8
			// 
			this.label8.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label8.AutoSize = true;
			this.label8.BackColor = System.Drawing.Color.Transparent;
			this.label8.Location = new System.Drawing.Point(98, 338);
			this.label8.Name = 
Protection.Decode
(


"ZVpbXmUs"




)

;
			this.label8.Size = new System.Drawing.Size(289, 13);
			this.label8.TabIndex = 12;
			this.label8.Text = Protection.Decode("Umh uaxleZlpiZRk haGl tYmhnW mUiGWxoGXBeGVx aZxltX mVlG XJobhl iXx lwXhlfYnEZbWF eGWlraFtlXmYz");
			// 
			// tbEmailAddr
			// 
			this.tbEmailAddr.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tbEmailAddr.Location = new System.Drawing.Point(101, 256);
			this.tbEmailAddr.Multiline = true;
			this.tbEmailAddr.Name = Protection.Decode("XGhmZl5 nbWxNX nFtO2hx");
			this.tbEmailAddr.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.tbEmailAddr.Size = new System.Drawing.Size(462, 63);
			this.tbEmailAddr.TabIndex = 11;
			// 
			// label9
			// 
			this.label9.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.label9.AutoSize = true;
			this.label9.BackColor = System.Drawing.Color.Transparent;
			this.label9.Location = new System.Drawing.Point(98, 240);
			this.label9.Name = Protection.Decode("Z Vpb XmUt");
			this.label9.Size = new System.Drawing.Size(468, 13);
			this.label9.TabIndex = 10;
			this.label9.Text = Protection.Decode("SWV eWmxeG W1eZWUZbmwZcGFabRlyaG4 ZcF 5rXhldaGJnY B lab R ltYV4ZbW JmXh lo XxltYV4Z XGt abGElGVpnXR laZ3J t YWJnYBleZWx eGW 1hW m0ZbF5eZmwZa15lXm9aZ20z");
			// 
			// pbMsgImg
			// 
			this.pbMsgImg.BackColor = System.Drawing.Color.Transparent;
			this.pbMsgImg.Image = ((System.Drawing.Image)(resources.GetObject(Protection.Decode("a WJcbW5r Xjtoc Son QmZaYF4."))));
			this.pbMsgImg.Location = new System.Drawing.Point(16, 17);
			this.pbMsgImg.Name = Protection.Decode("aWJ cbW5 rXj tocSo.");
			this.pbMsgImg.Size = new System.Drawing.Size(63, 50);
			this.pbMsgImg.TabIndex = 17;
			this.pbMsgImg.TabStop = false;
			// 
			// pbErrImg
			// 
			this.pbErrImg.BackColor = System.Drawing.Color.Transparent;
			this.pbErrImg.Image = ((System.Drawing.Image)(resources.GetObject(Protection.Decode("aWJ cbW5r XjtocSsnQmZaYF4."))));
			this.pbErrImg.Location = new System.Drawing.Point(100, 13);
			this.pbErrImg.Name = Protection.Decode("aWJc bW5rXjtocSs.");
			this.pbErrImg.Size = new System.Drawing.Size(20, 22);
			this.pbErrImg.TabIndex = 18;
			this.pbErrImg.TabStop = false;
			// 
			// CrashDlg
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(579, 432);
			this.Controls.Add(this.pbErrImg);
			this.Controls.Add(this.pbMsgImg);
			this.Controls.Add(this.label9);
			this.Controls.Add(this.tbEmailAddr);
			this.Controls.Add(this.tbName);
			this.Controls.Add(this.label8);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.label6);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.cbSuppressDlgs);
			this.Controls.Add(this.btnSend);
			this.Controls.Add(this.btnCopyErr);
			this.Controls.Add(this.tbExText);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.lblSendTroubleUrl);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.lbl1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject(Protection.Decode("H W1hYmwn Q lxoZw.."))));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(492, 368);
			this.Name = Protection.Decode("PG t abGE9Yl plaGA.");
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = Protection.Decode("Pmdt a2 Ja Zx lC Z2ViZ14ZUFp t XGEZYVpsGV xrWmxhXl0.");
			this.Load += new System.EventHandler(this.CrashDlg_Load);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.CrashDlg_Paint);
			((System.ComponentModel.ISupportInitialize)(this.pbMsgImg)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbErrImg)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

	}
}
