/*
 * Fills a rectangle with any mix of rounded and square corners, using either a vertical gradient
 * or a solid colour. Both methods cover the body with two overlapping bands, one inset top and
 * bottom by the radius and one inset left and right. They then fill each corner cell, 2r on a
 * side, with an ellipse when its RoundedCorners flag is set and with a square when it is not. The
 * two methods share no state and differ only in the brush.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CyleNia.TIProGUI
{
    public static class DrawUtils
    {
        public static void DrawRoundedRectangleGradient(this Graphics g, Color topColor, Color bottomColor, Rectangle rec, int radius, RoundedCorners corners)
        {
			// At 90 degrees the gradient runs from topColor at the top of rec to bottomColor at
			// the bottom, and every piece below uses this one brush laid over rec, so the pieces
			// join into one continuous gradient.
			using (LinearGradientBrush brush = new LinearGradientBrush(rec, topColor, bottomColor, 90f))
			{
				var x = rec.X;
				var y = rec.Y;
				// Corner cells have side radius * 2, and the bands assume this is no more than
				// rec's width and height, otherwise their computed sizes go negative.
				var xyDimensions = radius * 2;

				// Fill the main rectangle
				Rectangle mainRect1 = new Rectangle(x, y + radius, rec.Width, rec.Height - xyDimensions);
				Rectangle mainRect2 = new Rectangle(x + radius, y, rec.Width - xyDimensions, rec.Height);
				g.FillRectangle(brush, mainRect1);
				g.FillRectangle(brush, mainRect2);

				// Top-left corner
				if ((corners & RoundedCorners.TopLeft) == RoundedCorners.TopLeft)
				{
					g.FillEllipse(brush, x, y, xyDimensions, xyDimensions);
				}
				else
				{
					g.FillRectangle(brush, x, y, xyDimensions, xyDimensions);
				}

				// Top-right corner
				if ((corners & RoundedCorners.TopRight) == RoundedCorners.TopRight)
				{
					// Right and bottom corner cells start diameter + 1 pixels in from the far
					// edge, so they stop one pixel short of it; with X = 0, Width = 100 and radius
					// = 5, the cell covers x 89 to 98.
					g.FillEllipse(brush, x + rec.Width - (xyDimensions + 1), y, xyDimensions, xyDimensions);
				}
				else
				{
					g.FillRectangle(brush, x + rec.Width - (xyDimensions + 1), y, xyDimensions, xyDimensions);
				}

				// Bottom-left corner
				if ((corners & RoundedCorners.BottomLeft) == RoundedCorners.BottomLeft)
				{
					g.FillEllipse(brush, x, y + rec.Height - (xyDimensions + 1), xyDimensions, xyDimensions);
				}
				else
				{
					g.FillRectangle(brush, x, y + rec.Height - (xyDimensions + 1), xyDimensions, xyDimensions);
				}

				// Bottom-right corner
				if ((corners & RoundedCorners.BottomRight) == RoundedCorners.BottomRight)
				{
					g.FillEllipse(brush, x + rec.Width - (xyDimensions + 1), y + rec.Height - (xyDimensions + 1), xyDimensions, xyDimensions);
				}
				else
				{
					g.FillRectangle(brush, x + rec.Width - (xyDimensions + 1), y + rec.Height - (xyDimensions + 1), xyDimensions, xyDimensions);
				}
			}
		}

        public static void DrawRoundedRectangle(this Graphics g, Color color, Rectangle rec, int radius, RoundedCorners corners)
        {
			// Same layout as the gradient version, with a single solid brush for every piece.
			using (SolidBrush brush = new SolidBrush(color))
			{
				var x = rec.X;
				var y = rec.Y;
				var xyDimensions = radius * 2;

				// Fill the main rectangle
				Rectangle mainRect1 = new Rectangle(x, y + radius, rec.Width, rec.Height - xyDimensions);
				Rectangle mainRect2 = new Rectangle(x + radius, y, rec.Width - xyDimensions, rec.Height);
				g.FillRectangle(brush, mainRect1);
				g.FillRectangle(brush, mainRect2);

				// Top-left corner
				if ((corners & RoundedCorners.TopLeft) == RoundedCorners.TopLeft)
				{
					g.FillEllipse(brush, x, y, xyDimensions, xyDimensions);
				}
				else
				{
					g.FillRectangle(brush, x, y, xyDimensions, xyDimensions);
				}

				// Top-right corner
				if ((corners & RoundedCorners.TopRight) == RoundedCorners.TopRight)
				{
					g.FillEllipse(brush, x + rec.Width - (xyDimensions + 1), y, xyDimensions, xyDimensions);
				}
				else
				{
					g.FillRectangle(brush, x + rec.Width - (xyDimensions + 1), y, xyDimensions, xyDimensions);
				}

				// Bottom-left corner
				if ((corners & RoundedCorners.BottomLeft) == RoundedCorners.BottomLeft)
				{
					g.FillEllipse(brush, x, y + rec.Height - (xyDimensions + 1), xyDimensions, xyDimensions);
				}
				else
				{
					g.FillRectangle(brush, x, y + rec.Height - (xyDimensions + 1), xyDimensions, xyDimensions);
				}

				// Bottom-right corner
				if ((corners & RoundedCorners.BottomRight) == RoundedCorners.BottomRight)
				{
					g.FillEllipse(brush, x + rec.Width - (xyDimensions + 1), y + rec.Height - (xyDimensions + 1), xyDimensions, xyDimensions);
				}
				else
				{
					g.FillRectangle(brush, x + rec.Width - (xyDimensions + 1), y + rec.Height - (xyDimensions + 1), xyDimensions, xyDimensions);
				}
			}
		}
    }

}
