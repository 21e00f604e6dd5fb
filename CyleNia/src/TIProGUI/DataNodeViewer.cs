using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Draws a list of data node values into a rectangle (a grid cell or a SimpleDataNodeControl).
    /// GetData turns the viewer's factories into live values for one row's replacements.
    /// </summary>
    public abstract class DataNodeViewer
    {
        public abstract DataNodeList GetData(Dictionary<string, object> replacements);

        /// <summary>
        /// The text copied to the clipboard for this data.
        /// </summary>
        public abstract string GetForCopy(DataNodeList data);

        protected abstract void Paint(DataNodeList data, Graphics graphics, Rectangle bounds, Color ForeColor, Color BackColor, bool alwaysUseTheseColors);

        /// <summary>
        /// Draws the data. With selected (or forced colours) the given colours win over the colours
        /// in the data. The font is for viewers that write text.
        /// </summary>
        public void Paint(DataNodeList data, Graphics graphics, Rectangle bounds, Color foreColor, Color backColor, bool selected, Font font)
        {
            Paint(data, graphics, bounds, foreColor, backColor, selected);
        }

        /// <summary>
        /// Colour values in the data replace the given colours; other values leave them.
        /// </summary>
        protected static void MergeColors(ref Color foreColor, ref Color backColor, object foreValue, object backValue)
        {
            if (foreValue is Color)
                foreColor = (Color)foreValue;
            if (backValue is Color)
                backColor = (Color)backValue;
        }

        /// <summary>
        /// Colour factories are read on the GUI thread.
        /// </summary>
        protected static void FixColorFactories(ref DataNode.Factory foreground, ref DataNode.Factory background)
        {
            foreground = GuiDataNode.GetFactory(foreground);
            background = GuiDataNode.GetFactory(background);
        }

        /// <summary>
        /// A right triangle on the bottom edge: its base covers the fat share of the width and its
        /// height is the thin share of the height. Shares run from 0 to 1.
        /// </summary>
        protected static void DrawTriangle(Graphics graphics, Rectangle bounds, double fat, double thin, Brush brush)
        {
            float right = bounds.Left + (float)(bounds.Width * fat);
            float top = bounds.Bottom - (float)(bounds.Height * thin);
            graphics.FillPolygon(brush, new PointF[]
            {
                new PointF(bounds.Left, bounds.Bottom), new PointF(right, bounds.Bottom), new PointF(right, top)
            });
        }

        protected static int MakeHashCode(params object[] items)
        {
            return DataNode.Factory.MakeHashCode(items);
        }

        const string INPUT = "INPUT";

        /// <summary>
        /// Writes the viewer's TYPE and its factories in order; a null factory writes an empty
        /// INPUT.
        /// </summary>
        protected static void Encode(XmlElement body, string type, params DataNode.Factory[] factories)
        {
            XmlHelper.SetProperty(body, "TYPE", type);
            foreach (DataNode.Factory factory in factories)
                XmlSerializer.Encode(factory, XmlHelper.NewNode(body, INPUT));
        }

        /// <summary>
        /// Reads back what Encode wrote, through the viewer's constructor that takes the factories
        /// in the same order.
        /// </summary>
        protected static void RegisterDecoder(string type, Type viewerType)
        {
            XmlSerializer.RegisterDecoder(type, delegate(XmlElement body)
            {
                List<object> factories = new List<object>();
                foreach (XmlNode child in body.ChildNodes)
                    if (child is XmlElement && child.Name == INPUT)
                        factories.Add(XmlSerializer.Decode((XmlElement)child));
                Type[] types = new Type[factories.Count];
                for (int i = 0; i < types.Length; i++)
                    types[i] = typeof(DataNode.Factory);
                ConstructorInfo constructor = viewerType.GetConstructor(types);
                if (null == constructor)
                    throw new ArgumentException(viewerType.FullName + " does not take " + types.Length + " inputs.");
                return constructor.Invoke(factories.ToArray());
            });
        }
    }
}
