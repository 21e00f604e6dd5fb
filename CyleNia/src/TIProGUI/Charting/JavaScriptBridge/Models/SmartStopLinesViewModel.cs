/*
 * Holds the values for drawing smart stop and target lines, each with a level, color and tooltip.
 * It also carries a Show flag and the entry, stop, target, profit and loss prices.
 */
using System.Drawing;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class SmartStopLinesViewModel
	{
		public bool Show { get; set; }
		public bool IsLong { get; set; }
        public double SmartStopLevel { get; set; }
        public Color SmartStopColor { get; set; }
        public string SmartStopTooltip { get; set; }
        public double SmartTargetLevel { get; set; }
        public Color SmartTargetColor { get; set; }
        public string SmartTargetTooltip { get; set; }
		public double ProfitPrice { get; set; }
		public double LossPrice { get; set; }
		public double EntryPrice { get; set; }
		public double StopPrice { get; set; }
		public double TargetPrice { get; set; }
	}
}
