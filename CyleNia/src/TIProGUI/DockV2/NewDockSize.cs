/*
 * Works out the size and position of a new dock window and keeps one remembered size per window
 * kind in an XML file. Place takes the remembered size only if IsUsable accepts it, otherwise
 * builds a default from scaled constants, then pulls size and position into the work area. Load
 * reads a kind's node, validates it and scales it to current pixels; Save scales to 96 dpi,
 * validates, and merges into the existing file, so both kinds share one file. Load and Save
 * swallow every exception.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using CyleNia.TIProGUI.OptionsV2;

namespace CyleNia.TIProGUI.DockV2
{
    /// <summary>
    /// Default size and placement of a new dock window.
    /// </summary>
    public static class NewDockSize
    {
        public const int DefaultWidth = 1280;

        public const int DefaultHeight = 860;

        public const int MinimumWidth = 400;

        public const int MinimumHeight = 300;

        /// <summary>
        /// Example: 1280x860 is usable; 399 wide or 30001 high is not.
        /// </summary>
        public static bool IsUsable(Size size)
        {
            return size.Width >= MinimumWidth && size.Height >= MinimumHeight
                && size.Width <= 30000 && size.Height <= 30000;
        }

        /// <remarks>
        /// Uses the remembered size when it is usable, otherwise the default,
        /// then keeps the window inside the work area.
        /// </remarks>
        public static Rectangle Place(Point location, Size? remembered, Rectangle workArea, int fallbackHeight)
        {
            // The default height is capped by fallbackHeight but never below MinimumHeight; e.g.
            // fallbackHeight 200 gives 300. The default width has no such bounds.
            Size size = remembered.HasValue && IsUsable(remembered.Value)
                ? remembered.Value
                : new Size(WindowSizing.Pixels(DefaultWidth),
                    Math.Max(MinimumHeight, Math.Min(WindowSizing.Pixels(DefaultHeight), fallbackHeight)));
            // An empty work area means no clamping at all.
            if (workArea.Width <= 0 || workArea.Height <= 0)
            {
                return new Rectangle(location, size);
            }
            // Example: work area (0,0,1920,1040), size 1280x860 at (1000,500): x becomes 1920-1280
            // = 640 and y 1040-860 = 180.
            int width = Math.Min(size.Width, workArea.Width);
            int height = Math.Min(size.Height, workArea.Height);
            int x = location.X;
            int y = location.Y;
            if (x + width > workArea.Right)
            {
                x = workArea.Right - width;
            }
            // Checked after the right and bottom edges, so the left and top edges win when the
            // window fills the work area.
            if (x < workArea.Left)
            {
                x = workArea.Left;
            }
            if (y + height > workArea.Bottom)
            {
                y = workArea.Bottom - height;
            }
            if (y < workArea.Top)
            {
                y = workArea.Top;
            }
            return new Rectangle(x, y, width, height);
        }
    }

    /// <summary>
    /// Size for a new dock window, kept in a file this class owns in the
    /// user's data folder.
    /// </summary>
    public sealed class NewDockSizeStore
    {
        public const string FileName = "NEW_DOCK_SIZE.XML";

        private readonly string _path;

        public NewDockSizeStore(string folder)
        {
            // A null path makes Load return null and Save do nothing.
            _path = string.IsNullOrEmpty(folder) ? null : System.IO.Path.Combine(folder, FileName);
        }

        public static NewDockSizeStore ForUser()
        {
            return new NewDockSizeStore(GuiEnvironment.DataDirectory);
        }

        /// <summary>
        /// Every kind other than ChannelBar shares the DOCK node.
        /// </summary>
        private static string NodeName(NewDockKind kind)
        {
            switch (kind)
            {
                case NewDockKind.ChannelBar: return "CHANNEL_BAR";
                default: return "DOCK";
            }
        }

        /// <returns>A usable size, or <c>null</c> on any failure.</returns>
        public System.Nullable<Size> Load(NewDockKind kind)
        {
            // A missing file, root or node, a non-numeric attribute or an unusable size each
            // return null.
            try
            {
                if (_path == null || !System.IO.File.Exists(_path))
                {
                    return default(System.Nullable<Size>);
                }
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                doc.Load(_path);
                System.Xml.XmlElement node = doc.DocumentElement == null
                    ? null : doc.DocumentElement[NodeName(kind)];
                if (node == null)
                {
                    return default(System.Nullable<Size>);
                }
                int width;
                int height;
                if (!int.TryParse(node.GetAttribute("WIDTH"), out width)
                    || !int.TryParse(node.GetAttribute("HEIGHT"), out height))
                {
                    return default(System.Nullable<Size>);
                }
                Size size = new Size(width, height);
                if (!NewDockSize.IsUsable(size))
                {
                    return default(System.Nullable<Size>);
                }
                // The file is in pixels at 96 dpi.
                return new System.Nullable<Size>(WindowSizing.Pixels(size));
            }
            catch (System.Exception)
            {
                return default(System.Nullable<Size>);
            }
        }

        public void Save(NewDockKind kind, Size size)
        {
            if (_path == null)
            {
                return;
            }
            // Validation runs on the 96-dpi values, matching Load, which validates the stored
            // values before scaling them.
            size = new Size(
                WindowSizing.At96(size.Width),
                WindowSizing.At96(size.Height));
            if (!NewDockSize.IsUsable(size))
            {
                // A degenerate geometry never overwrites the remembered size.
                return;
            }
            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                try
                {
                    if (System.IO.File.Exists(_path))
                    {
                        doc.Load(_path);
                    }
                }
                catch (System.Exception)
                {
                    // A damaged file is replaced.
                    doc = new System.Xml.XmlDocument();
                }
                if (doc.DocumentElement == null)
                {
                    doc.AppendChild(doc.CreateElement("NEW_DOCK_SIZE"));
                }
                // An existing node for the kind is updated in place; the other kind's node is
                // kept.
                System.Xml.XmlElement node = doc.DocumentElement[NodeName(kind)];
                if (node == null)
                {
                    node = (System.Xml.XmlElement)doc.DocumentElement.AppendChild(
                        doc.CreateElement(NodeName(kind)));
                }
                node.SetAttribute("WIDTH", size.Width.ToString());
                node.SetAttribute("HEIGHT", size.Height.ToString());
                doc.Save(_path);
            }
            catch (System.Exception)
            {
                // A lost save means the next session opens at the default.
            }
        }
    }
}
