/*
 * Builds, in code, a fixed-size dialog of one message and an OK button placed by hand; when shown
 * with ShowDialog, pressing OK or Enter closes it with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IxreLix
{
	/// <summary>
	/// Tells how many days of the trial are left, or that the trial has ended.
	/// </summary>
	class TrialReminder : Form
	{
		internal Label lblMessage;
		internal Button btnOk;

		public TrialReminder(int trialDaysLeft)
		{
			lblMessage = new Label();
			lblMessage.Location = new Point(16, 16);
			lblMessage.Size = new Size(330, 48);
			// Zero or a negative count picks the ended text; 3 gives "The trial period ends in 3
			// day(s)."
			lblMessage.Text = trialDaysLeft > 0
				? string.Format("The trial period ends in {0} day(s). A licence key keeps the inline values on after that.", trialDaysLeft)
				: "The trial period has ended. The inline values stay off until a licence key is entered.";

			btnOk = new Button();
			btnOk.Location = new Point(271, 72);
			btnOk.Size = new Size(75, 25);
			btnOk.Text = "OK";
			btnOk.DialogResult = DialogResult.OK;

			AcceptButton = btnOk;
			ClientSize = new Size(362, 110);
			Controls.Add(lblMessage);
			Controls.Add(btnOk);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Trial";
		}
	}
}
