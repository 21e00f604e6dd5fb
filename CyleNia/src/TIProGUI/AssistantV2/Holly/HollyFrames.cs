using System;
using System.Windows;

namespace CyleNia.TIProGUI.AssistantV2.Holly
{
    // The video's animation cells: a square 11x11 grid laid onto a 2882x1782 sheet (260x160 cells with 2px gutters). Each cell is addressed as a fraction
    // of the whole sheet so it can be played as a viewbox on one image brush; each cell is inset by half a pixel so neighbouring frames do not bleed
    // into it. All 121 frames loop forever.
    public static class HollyFrames
    {
        public const int Columns = 11;
        public const int Rows = 11;
        public const int Count = Columns * Rows;
        public const int FramesPerSecond = 12;
        public const int Gutter = 2;                    // pixels between cells
        public const int CellWidth = 260;
        public const int CellHeight = 160;
        public const int SheetWidth = 2882;
        public const int SheetHeight = 1782;

        /// <summary>
        /// 121 / 12 gives about 10.08 seconds per loop.
        /// </summary>
        public static double LoopSeconds => Count / (double)FramesPerSecond;

        // The frame shown at a moment measured from when the scene began: 12 frames a second, looping.
        public static int FrameAt(double seconds)
        {
            // At 1.0 second this gives frame 12. At 11 seconds, 132 % 121 gives frame 11.
            int frame = (int)Math.Floor(seconds * FramesPerSecond) % Count;
            // C# % keeps the sign of the dividend. At -0.05 seconds, Floor gives -1, which maps to
            // frame 120 rather than a negative index.
            return frame < 0 ? frame + Count : frame;
        }

        // Cell -> viewbox fractions. The cell advances 262 px across and 162 px down; its edge is shifted in by half a
        // pixel and it is one pixel narrower and shorter than the cell, so every cell keeps one even size.
        public static Rect Viewbox(int index)
        {
            int column = index % Columns;
            int row = index / Columns;
            // Index 12 gives column 1, row 1, and left = 262.5 px, or 262.5/2882 of the sheet.
            double left = column * (CellWidth + Gutter) + 0.5;
            double top = row * (CellHeight + Gutter) + 0.5;
            // Width and height are the same for every index: 259/2882 and 159/1782. 11 cells of
            // 262 px fill exactly 2882 px, and 11 of 162 px fill exactly 1782 px.
            return new Rect(left / SheetWidth, top / SheetHeight,
                (CellWidth - 1) / (double)SheetWidth, (CellHeight - 1) / (double)SheetHeight);
        }
    }
}
