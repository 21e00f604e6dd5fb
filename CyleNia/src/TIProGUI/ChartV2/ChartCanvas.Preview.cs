namespace CyleNia.TIProGUI.ChartV2
{
	using System;
	using System.Linq;
	using System.Windows;

	public sealed partial class ChartCanvas
	{
		// The exit plan shown on this chart.
		public ChartExitPlan ExitPlan
		{
			get
			{
				return this._exitPlan;
			}
		}

		// Which exit, if either, is armed at this chart right now.
		public ExitArm Arm
		{
			get
			{
				return this._exitArm;
			}
		}

		// The previewed exit price, if any.
		public double? ExitPreviewPrice
		{
			get
			{
				return this._exitPreview;
			}
		}

		public event Action<TradeLine, bool> ExitButtonPressed;
		public event Action<double> ExitPriceChosen;
		public event Action ExitArmCancelled;

		public void SetExitPlan(ChartExitPlan plan)
		{
			// The exit plan shows on both the price axis and the drawings layer, so both are
			// redrawn.
			this._exitPlan = plan;
			this.RenderPriceAxis();
			this.RenderDrawings();
		}

		// The app arms one exit at a time.
		public void ArmExit(ExitArm side)
		{
			// Arming clears any preview, hover and exit buttons left from the last arm.
			this._exitArm = side;
			this._exitPreview = null;
			this._exitHoverLine = null;
			this.ExitTargetButton = Rect.Empty;
			this.ExitStopButton = Rect.Empty;
			this.RenderDrawings();
		}

		public void DisarmExit()
		{
			// Nothing armed and no preview means no redraw.
			if (this.Arm == ExitArm.None && !this.ExitPreviewPrice.HasValue)
			{
				return;
			}

			this._exitArm = ExitArm.None;
			this._exitPreview = null;
			this.RenderPriceAxis();
			this.RenderDrawings();
		}

		private void CancelExitArm()
		{
			this.DisarmExit();
			// The event fires after the state is cleared, so handlers see the exit disarmed.
			var e = this.ExitArmCancelled;
			if (e != null)
			{
				e();
			}
		}

		// The same 22 px at any scale.
		private double ExitButtonSize
		{
			get
			{
				// Scales with Scale, never below half size: 22 px at scale 1, at least 11 px.
				return Math.Round(22 * Math.Max(0.5, this.Scale));
			}
		}

		// The position line under the pointer, or under its chip or exit buttons; none while an
		// exit is armed.
		private void UpdateExitHover(Point p)
		{
			TradeLine hovered = null;
			if (this.Arm == ExitArm.None)
			{
				var half = Math.Round(14.0 * Math.Max(0.5, this.Scale));
				foreach (var line in _tradeLines)
				{
					if (line.Kind != TradeLineKind.OrderAtPrice)
					{
						continue;
					}

					// Only a live, shown line holding a nonzero position can take exits.
					if (Math.Abs(line.PositionShares) < 1e-9 || line.Soft || line.Inactive || !TradeLineShown(line))
					{
						continue;
					}

					var chip = _tradeChips.FirstOrDefault(c => c.Line == line);
					var nearLine = Math.Abs(_view.PriceToY(line.Price) - p.Y) <= half && p.X >= 0 && p.X <= _view.PlotWidth;
					// The exit buttons belong to the line already hovered, so being over them
					// keeps that line hovered. The first eligible line in the list wins.
					var overControl = chip != null && chip.Chip.Contains(p)
						|| (ReferenceEquals(line, this._exitHoverLine)
							&& (this.ExitTargetButton.Contains(p) || this.ExitStopButton.Contains(p)));
					if (!nearLine && !overControl)
					{
						continue;
					}

					hovered = line;
					break;
				}
			}

			// The same line as before needs no redraw.
			if (ReferenceEquals(hovered, this._exitHoverLine))
			{
				return;
			}

			this._exitHoverLine = hovered;
			if (hovered == null)
			{
				// Leaving the line clears its exit buttons.
				this.ExitTargetButton = Rect.Empty;
				this.ExitStopButton = Rect.Empty;
			}

			this.RenderDrawings();
		}
	}
}
