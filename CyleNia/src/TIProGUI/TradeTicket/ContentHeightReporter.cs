using System;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.TradeTicket
{
    // Measures its child at unbounded height and reports that natural height whenever it changes.
    // The report is posted to the dispatcher, not raised during layout. Its own desired height is
    // capped by the constraint.
    public sealed class ContentHeightReporter : Decorator
    {
        public event Action<double> WantedHeightChanged;

        public double WantedHeight { get; private set; } = double.NaN;

        protected override Size MeasureOverride(Size constraint)
        {
            var child = Child;
            if (child == null)
                return new Size(0, 0);
            // The first measure is unbounded, to find the natural height.
            child.Measure(new Size(constraint.Width, double.PositiveInfinity));
            var wanted = child.DesiredSize.Height;
            if (!wanted.Equals(WantedHeight))
            {
                WantedHeight = wanted;
                // Posted, so handlers that resize the window don't run during this layout pass.
                Dispatcher.BeginInvoke(new Action(() => WantedHeightChanged?.Invoke(WantedHeight)));
            }
            // Measured again at the real constraint, so the child's desired size fits the space it
            // is actually given.
            if (!double.IsPositiveInfinity(constraint.Height))
                child.Measure(constraint);
            return new Size(child.DesiredSize.Width, Math.Min(wanted, constraint.Height));
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            Child?.Arrange(new Rect(arrangeSize));
            return arrangeSize;
        }
    }
}
