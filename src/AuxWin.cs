using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;

namespace IxreLix
{
	internal static class AuxWin
	{
		/// <summary>
		/// Runs the form's message loop on a new STA thread, so the caller goes on and the form can
		/// use the clipboard. The thread is a background one and does not keep the process alive.
		/// </summary>
		public static void RunFormOnNewStaTherad(Form form)
		{
			var thread = new Thread(() => Application.Run(form));
			thread.IsBackground = true;
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
		}

		/// <summary>
		/// Paint handler that fills the control from white at the top to light blue at the bottom.
		/// </summary>
		public static void DoWhiteToBlueGradient(object sender, PaintEventArgs e)
		{
			var area = ((Control)sender).ClientRectangle;
			// A gradient brush cannot be made for an empty rectangle, e.g. while minimised.
			if (area.Width == 0 || area.Height == 0)
				return;
			using (var brush = new LinearGradientBrush(area, Color.White, Color.FromArgb(205, 225, 250), LinearGradientMode.Vertical))
				e.Graphics.FillRectangle(brush, area);
		}
	}
}
