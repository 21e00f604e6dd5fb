using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Colours whole rows of a grid by the value of one field (FieldInternalCode) through a
    /// GradientInfo. The top list and single stock windows keep one; TopListColorChooser edits it.
    /// Saved as &lt;COLORS FIELD="FCD"&gt; with the gradient's POINT children inside.
    /// </summary>
    public class GradientColorChooser
    {
        /// <summary>
        /// The colours of one row: the gradient's colour behind the text, and black or white in
        /// front, whichever reads better.
        /// </summary>
        public struct ColorPair
        {
            public Color BackGround;
            public Color ForeGround;

            public ColorPair(Color backGround, Color foreGround)
            {
                BackGround = backGround;
                ForeGround = foreGround;
            }
        }

        /// <summary>Fires whenever the field or the gradient changes, so the owner recolours its rows.</summary>
        public event MethodInvoker OnChange;

        private string _fieldInternalCode = "";
        /// <summary>The field the rows are coloured by; "" colours nothing.</summary>
        public string FieldInternalCode
        {
            get { return _fieldInternalCode; }
            set
            {
                string newValue = value ?? "";
                if (newValue == _fieldInternalCode)
                    return;
                _fieldInternalCode = newValue;
                Changed();
            }
        }

        private GradientInfo _gradientInfo = new GradientInfo();
        public GradientInfo GradientInfo
        {
            get { return _gradientInfo; }
            set
            {
                _gradientInfo = value ?? new GradientInfo();
                Changed();
            }
        }

        private IList<ColumnInfo> _columns = new List<ColumnInfo>();
        /// <summary>
        /// The columns the server sends; the field is looked up among them to find its key in the
        /// rows. Not a change of the field or the gradient, so OnChange is not raised: the owners
        /// answer OnChange with a new request, whose metadata comes back here.
        /// </summary>
        public void SetColumnInfo(IList<ColumnInfo> columns)
        {
            _columns = columns ?? new List<ColumnInfo>();
        }

        /// <summary>
        /// The key of the field in each row: the wire name of the matching column, or the top list
        /// form "c_" + code when the server has not named the columns yet.
        /// </summary>
        private string RowKey()
        {
            foreach (ColumnInfo column in _columns)
                if (column.InternalCode == _fieldInternalCode)
                    return column.WireName;
            return "c_" + _fieldInternalCode;
        }

        /// <summary>
        /// Null when nothing is chosen, the gradient is empty, or the row has no number in the
        /// field; the grid then keeps its own colours for that row.
        /// </summary>
        public ColorPair? GetColors(RowData row)
        {
            if (null == row || _fieldInternalCode == "" || _gradientInfo.Empty())
                return null;
            double? value = row.GetAsDouble(RowKey());
            if (!value.HasValue)
                return null;
            Color background = _gradientInfo.GetColor(value.Value);
            return new ColorPair(background, GradientInfo.AltColor(background));
        }

        public void Save(XmlNode node)
        {
            XmlHelper.SetProperty(node, "FIELD", _fieldInternalCode);
            _gradientInfo.Save(node);
        }

        /// <summary>
        /// Reads what Save wrote; a missing FIELD leaves the rows uncoloured.
        /// </summary>
        public void Load(XmlNode node)
        {
            _fieldInternalCode = XmlHelper.Property(node, "FIELD", "");
            _gradientInfo = new GradientInfo(node);
            Changed();
        }

        private void Changed()
        {
            if (null != OnChange)
                OnChange();
        }
    }
}
