using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
	/// <summary>
	/// The Brokerage Plus panel on the main window's strip: a Live button that starts
	/// Brokerage Plus against the broker, and a Sim button that connects the simulator. The
	/// actions come from the extension that put the panel there.
	/// </summary>
	public class BrokeragePlusStartPanel : UserControl
	{
		private readonly Button _live;
		private readonly Button _sim;
		private readonly Action _showRobot;
		private readonly Action _connectSim;

		public BrokeragePlusStartPanel(Action showRobot, Action connectSim)
		{
			_showRobot = showRobot;
			_connectSim = connectSim;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			BackColor = Color.Transparent;
			Margin = new Padding(0);
			Padding = new Padding(0);
			FlowLayoutPanel row = new FlowLayoutPanel
			{
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				FlowDirection = FlowDirection.LeftToRight,
				WrapContents = false,
				Margin = new Padding(0),
				Padding = new Padding(0)
			};
			_live = MakeButton("Brokerage Plus", "Start Brokerage Plus");
			_live.Click += (s, e) => { if (_showRobot != null) _showRobot(); };
			_sim = MakeButton("Sim", "Connect Brokerage Plus to the simulator");
			_sim.Click += (s, e) => { if (_connectSim != null) _connectSim(); };
			row.Controls.Add(_live);
			row.Controls.Add(_sim);
			Controls.Add(row);
		}

		private static Button MakeButton(string text, string tip)
		{
			Button button = new Button
			{
				Text = text,
				AutoSize = true,
				AutoSizeMode = AutoSizeMode.GrowAndShrink,
				FlatStyle = FlatStyle.Flat,
				Margin = new Padding(1, 0, 1, 0),
				Tag = tip
			};
			button.FlatAppearance.BorderSize = 0;
			return button;
		}

		/// <summary>Does what a click on Live does.</summary>
		public void PerformLiveClick()
		{
			_live.PerformClick();
		}

		/// <summary>Does what a click on Sim does.</summary>
		public void PerformSimClick()
		{
			_sim.PerformClick();
		}

		/// <summary>
		/// Moves the panel so its bottom left corner is at a point on the screen, so a menu the
		/// Live action drops from the panel opens there.
		/// </summary>
		public void MoveBottomLeftTo(Point screenPoint)
		{
			Point local = Parent == null ? screenPoint : Parent.PointToClient(screenPoint);
			Location = new Point(local.X, local.Y - Height);
		}
	}
}
