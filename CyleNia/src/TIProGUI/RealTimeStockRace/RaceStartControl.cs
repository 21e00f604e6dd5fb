/*
 * Shows the pre-race countdown: a centred number inside a white ring, with a black arc drawn over
 * the ring. SetSeconds updates the label and the stored count and repaints. The arc's sweep is the
 * count's share of 30 seconds, and the Resize handler keeps the label centred.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
	public partial class RaceStartControl : UserControl
	{
		private const float RACE_START_SECONDS = 30;
		private int _seconds;

		public RaceStartControl()
		{
			this.InitializeComponent();
		}


		public void SetSeconds(int seconds)
		{
			MiscHelper.InvokeIfRequired(this, () =>
			{
				this._seconds = seconds;

				this.lblCountDown.Text = seconds.ToString();

				this.Invalidate();
			});
		}

		#region RaceStartControl_Resize
		/// <summary>
		/// Resize the timer on the start control
		/// </summary>
		/// <param name="sender">Sender</param>
		/// <param name="e">Event arguments</param>
		private void RaceStartControl_Resize(object sender, EventArgs e)
		{
			this.lblCountDown.Left = (this.Width - this.lblCountDown.Width) / 2;
			this.lblCountDown.Top = (this.Height - this.lblCountDown.Height) / 2;
		}
		#endregion

		#region OnPaint
		/// <summary>
		/// Paint any additional graphics
		/// </summary>
		/// <param name="e">Paint arguments</param>
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);

			using (Pen p = new Pen(Color.White) { Width = 5 })
			{
				e.Graphics.DrawEllipse(p, this.Width / 2 - 50, this.Height / 2 - 50, 100, 100);
			}

			using (Pen p = new Pen(Color.Black) { Width = 5 })
			{
				// The float constant makes the division fractional. Example: 15 seconds sweeps 360
				// * 0.5 = 180 degrees, starting from the rightmost point of the circle.
				e.Graphics.DrawArc(p, Convert.ToSingle(this.Width / 2 - 50), Convert.ToSingle(this.Height / 2 - 50), 100, 100, 0, 360 * (this._seconds / RACE_START_SECONDS));
				
			}
		}
		#endregion
	}
}
