using System.Collections.Generic;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2.Drawings
{
    public enum DrawingKind { HorizontalLine, HorizontalRay, VerticalLine, TrendLine, Ray, ExtendedLine, Rectangle }

    /// <summary>The drawing tools; Cursor selects and moves drawings instead of making one.</summary>
    public enum DrawingTool { Cursor, HorizontalLine, HorizontalRay, VerticalLine, TrendLine, Ray, ExtendedLine, Rectangle }

    public enum MagnetMode { Off, On, Weak, Strong }

    public enum ChartCursor { Arrow, Cross, Hand, Move }

    public enum DashStyleKind { Solid, Dashed, Dotted }

    /// <summary>
    /// A grab point of a drawing. XAnchor and YAnchor name the anchor whose time and price the
    /// handle moves (-1 for none); an edge handle moves the whole side.
    /// </summary>
    public sealed class DrawingHandle
    {
        public Point P;
        public int XAnchor;
        public int YAnchor;
        public bool IsEdge;
    }

    /// <summary>What the drawing controller needs from the chart it draws on.</summary>
    public interface IChartContext
    {
        DrawingStore Store { get; }
        string Symbol { get; }
        ChartViewport View { get; }
        SlotAxis Axis { get; }
        long[] BarSlots { get; }
        IList<ChartBar> Bars { get; }
    }

    /// <summary>Where a symbol's drawings are kept between sessions.</summary>
    public interface IDrawingPersistence
    {
        List<ChartDrawing> Load(string symbol, out string error);
        void Save(string symbol, IList<ChartDrawing> drawings);
    }
}
