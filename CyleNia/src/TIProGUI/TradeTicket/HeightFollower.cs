using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.TradeTicket
{
    // Asks for no height of its own. It measures its child at the height it was last arranged to,
    // so the child fills the row it is given without making that row taller.
    public sealed class HeightFollower : Decorator
    {
        /// <summary>
        /// Starts unbounded, so the first measure lets the child take its natural height until the
        /// first arrange sets a real one.
        /// </summary>
        private double _height = double.PositiveInfinity;

        protected override Size MeasureOverride(Size constraint)
        {
            var child = Child;
            if (child == null)
                return new Size(0, 0);
            child.Measure(new Size(constraint.Width, _height));
            // Reports zero height, so the row's height is settled by its other children.
            return new Size(child.DesiredSize.Width, 0);
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // A new height triggers one more measure pass at that height; the equality check keeps
            // it from looping.
            if (!_height.Equals(arrangeSize.Height))
            {
                _height = arrangeSize.Height;
                InvalidateMeasure();
            }
            Child?.Arrange(new Rect(arrangeSize));
            return arrangeSize;
        }
    }
}
