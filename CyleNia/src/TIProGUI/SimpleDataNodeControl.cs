using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.XML;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A simple control that shows what a DataNodeViewer looks like.
    /// </summary>
    public class SimpleDataNodeControl : Control, IReplaceWithRuntime
    {
        /// <summary>
        /// A factory for subclasses of Control.
        /// </summary>
        [XmlSerializerInit("*")]
        public class Factory : DataNodeControlFactory, XmlSerializer.Self
        {
            /// <summary>
            /// This tag is stored in the XML and used to find the decoder. Changing it breaks
            /// existing layouts.
            /// </summary>
            const string TYPE = "SIMPLE_DATA_NODE_CONTROL";
            const string VIEWER = "VIEWER";
            public DataNodeViewer Viewer { get; set; }
            public Factory(DataNodeViewer viewer = null) {
                Viewer = viewer;
            }
            public override Control Create() {
                return new SimpleDataNodeControl(Viewer);
            }
            /// <summary>
            /// The cast below relies on base.Equals rejecting objects of another type.
            /// </summary>
            public override bool Equals(object obj) {
                if (!base.Equals(obj))
                    return false;
                var that = (Factory)obj;
                return Equals(Viewer, that.Viewer);
            }
            public override int GetHashCode() {
                return MakeHashCode(Viewer);
            }
            public void Encode(System.Xml.XmlElement body) {
                XmlHelper.SetProperty(body, "TYPE", TYPE);
                XmlSerializer.Encode(Viewer, XmlHelper.NewNode(body, VIEWER));
            }
            static void XmlSerializerInit() {
                XmlSerializer.RegisterDecoder(TYPE, Decoder);
            }
            /// <summary>
            /// The VIEWER node must exist. A layout without it fails to load rather than producing
            /// a control with no viewer.
            /// </summary>
            static object Decoder(XmlElement body) {
                var viewer = XmlHelper.Node(body, VIEWER);
                if (viewer == null)
                    throw new ArgumentException("Could not find VIEWER");
                return new Factory() {
                    Viewer = (DataNodeViewer)XmlSerializer.Decode(viewer)
                };
            }
        }

        /// <summary>
        /// This is where we get the actual runtime data.
        /// </summary>
        private DataNodeList _data;
        private Dictionary<string, object> _replacements = new Dictionary<string, object>();
        /// <summary>
        /// <para>This is one level more config than Font and ForeColor.</para>
        /// <para>True means draw text in the background color surrounded by a rectangle the size of the text
        /// in the foreground color.</para>
        /// <para>False means just draw the text in Font and ForeColor.</para>
        /// <para>If true and DataNodeViewer.ColorFactory is null then the colors will still be
        /// applied to the text even though they were normally ignored.</para>
        /// <para>If true, don't forget to set the background color and anything else that could be important.</para>
        /// </summary>
        private bool _forceColors;
        static readonly Brush ERROR_BACKGROUND = new SolidBrush(Color.Black);
        static readonly Color ERROR_FOREGROUND = Color.Red;
        static readonly Color DESIGN_MODE_FOREGROUND = Color.White;
        private DataNodeViewer _viewer;

        public SimpleDataNodeControl() {
            // ResizeRedraw repaints on every size change, because the viewer draws to the current
            // bounds.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        }

        public SimpleDataNodeControl(DataNodeViewer viewer) : this() {
            Viewer = viewer;
        }

        /// <summary>
        /// Make sure <see cref="Viewer"/> is always accurate.
        /// </summary>
        protected override void Dispose(bool disposing) {
            // Going through the Viewer setter runs GetData, which releases the current data before
            // the control is disposed.
            Viewer = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Paint the control.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Rectangle bounds = new Rectangle(0, 0, Width, Height);
            // No data means there is no viewer or no replacements. In the designer the control's
            // name is shown so that placed controls can be told apart.
            if (_data == null) {
                e.Graphics.FillRectangle(ERROR_BACKGROUND, bounds);
                if (DesignMode)
                    TextRenderer.DrawText(e.Graphics, Name, Font, bounds, DESIGN_MODE_FOREGROUND, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                else
                    TextRenderer.DrawText(e.Graphics, "null", Font, bounds, ERROR_FOREGROUND, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            } else if (_data.ErrorMessage != null) {
                // The error text replaces the viewer's output entirely while the data reports an
                // error.
                e.Graphics.FillRectangle(ERROR_BACKGROUND, bounds);
                TextRenderer.DrawText(e.Graphics, _data.ErrorMessage, Font, bounds, ERROR_FOREGROUND, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            } else {
                // ForceColors is passed through, so when it is true the viewer uses ForeColor and
                // BackColor instead of the colors in the data.
                _viewer.Paint(_data, e.Graphics, bounds, ForeColor, BackColor, ForceColors, Font);
            }
            base.OnPaint(e);
        }

        /// <summary>
        /// Every branch of OnPaint fills the whole bounds, so skipping the background erase avoids
        /// painting each pixel twice.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent) {
            // Do nothing.
            // This may reduce flicker.
        }

        public bool ForceColors {
            get { return _forceColors; }
            set {
                // The control only repaints when the value really changes.
                if (_forceColors != value) {
                    _forceColors = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// The old data is released before new data is requested, so old lists do not keep running.
        /// New data is only fetched when both the viewer and the replacements are non-null;
        /// otherwise painting shows the null state.
        /// </summary>
        private void GetData() {
            if (_data != null) {
                _data.Release();
            }
            _data = null;
            if (_viewer != null && _replacements != null) {
                _data = Viewer.GetData(Replacements);
                // Any change in the live data repaints the control.
                _data.OnChange += Invalidate;
            }
            Invalidate();
        }
        [System.Xml.Serialization.XmlIgnore]
        public Dictionary<string, object> Replacements {
            get { return _replacements; }
            set {
                _replacements = value;
                GetData();
            }
        }
        /// <summary>
        /// <para>
        /// If you want to change the <see cref="DataNodeViewer.ColorFactory"/> you should consider calling
        /// <see cref="ForceColors"/> = true to make sure we pick up the colors from the viewer.
        /// Otherwise we may only use the colors if the user provided empty color properties in the
        /// uBIDS packet.
        /// </para>
        /// </summary>
        public DataNodeViewer Viewer {
            get {
                return _viewer;
            }
            set {
                _viewer = value;
                GetData();
            }
        }
    }
}
