/*
 * Shows a company profile in two parts: a top table of five caption/value rows for the
 * classification, and a read-only, scrolling summary box that fills the space below it. The
 * constructor subscribes to two events of the parent window. The profile event fills the summary,
 * and the top list event fills the classification labels from the row's fields. Both handlers post
 * their work to the control's own thread. UnLoadEventHandlers is the one place that detaches them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// The Profile pane of the single stock dock window: the company's summary and its sector,
    /// sub-sector, industry group, industry and sub-industry. The summary comes with the company
    /// profile, the classification with the symbol's top list row. Collapsed shows the
    /// classification only.
    /// </summary>
    public class ProfileControl : UserControl
    {
        private readonly EnhancedSingleStockDockWindow _parent;
        private readonly TextBox _summary = new TextBox();
        private readonly TableLayoutPanel _labels = new TableLayoutPanel();
        /// <summary>
        /// Index i of _values, Captions and Fields is the same row, so the three arrays must stay
        /// the same length; the constructor loops over Captions and the row handler loops over
        /// Fields.
        /// </summary>
        private readonly Label[] _values = new Label[5];
        private static readonly string[] Captions = { "Sector", "Sub-sector", "Industry group", "Industry", "Sub-industry" };
        private static readonly string[] Fields = { "c_D_Sector", "c_D_SubSector", "c_D_IndGrp", "c_D_Industry", "c_D_SubIndustry" };
        private bool _collapsed;

        public ProfileControl(EnhancedSingleStockDockWindow parent)
        {
            _parent = parent;
            _labels.Dock = DockStyle.Top;
            _labels.ColumnCount = 2;
            _labels.AutoSize = true;
            for (int i = 0; i < Captions.Length; i++)
            {
                // Row i takes its caption in column 0 and its value label in column 1.
                _labels.Controls.Add(new Label { Text = Captions[i], AutoSize = true }, 0, i);
                _values[i] = new Label { AutoSize = true };
                _labels.Controls.Add(_values[i], 1, i);
            }
            _summary.Dock = DockStyle.Fill;
            _summary.Multiline = true;
            _summary.ReadOnly = true;
            _summary.ScrollBars = ScrollBars.Vertical;
            _summary.BorderStyle = BorderStyle.None;
            // The summary is added before the table because WinForms docks the control with the
            // highest index first, so the top table is placed before the filled summary takes what
            // is left.
            Controls.Add(_summary);
            Controls.Add(_labels);
            _parent.onCompanyProfileInfo += Parent_onCompanyProfileInfo;
            _parent.receiveTopListDataEvent += Parent_receiveTopListDataEvent;
        }

        /// <summary>When collapsed only the classification shows, not the summary.</summary>
        public bool Collapsed
        {
            get { return _collapsed; }
            set
            {
                _collapsed = value;
                _summary.Visible = !value;
            }
        }

        private void Parent_onCompanyProfileInfo(CompanyProfileInfo profile)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                _summary.Text = profile == null ? "" : profile.Summary ?? "";
                // Moving the caret to 0 and scrolling to it shows a long summary from its first
                // line, not where the last text left off.
                _summary.SelectionStart = 0;
                _summary.ScrollToCaret();
            });
        }

        private void Parent_receiveTopListDataEvent(TopListInfo metaData, RowData rowData, DateTime? start, DateTime? end, bool validDataReceived)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                // ClearLabelData also empties the summary, so a bad or missing row blanks the
                // whole pane, not just the classification.
                if (!validDataReceived || rowData == null) { ClearLabelData(); return; }
                // A field absent from the row shows as an empty label through the "" default.
                for (int i = 0; i < Fields.Length; i++)
                    _values[i].Text = rowData.GetAsString(Fields[i], "");
            });
        }

        /// <summary>The profile as text, for the clipboard: the classification lines, then the summary.</summary>
        public string profileData()
        {
            var lines = new System.Text.StringBuilder();
            // Empty values are skipped: with only Sector set to Energy, the text is "Sector:
            // Energy", then a blank line and the summary.
            for (int i = 0; i < Captions.Length; i++)
                if (_values[i].Text.Length > 0) lines.AppendLine(Captions[i] + ": " + _values[i].Text);
            if (_summary.Text.Length > 0) lines.AppendLine().AppendLine(_summary.Text);
            return lines.ToString();
        }

        public void SetFontSize(FontSize size)
        {
            // SMALL gives 7.5 points, LARGE gives 11, and any other size gives 9; the child labels
            // and the text box take this font unless they set their own.
            float points = size == FontSize.SMALL ? 7.5f : size == FontSize.LARGE ? 11f : 9f;
            Font = new Font(Font.FontFamily, points);
        }

        public void ClearLabelData()
        {
            _summary.Text = "";
            foreach (Label value in _values) value.Text = "";
        }

        public void UnLoadEventHandlers()
        {
            // The parent's events hold a reference to this control until these handlers are
            // removed.
            _parent.onCompanyProfileInfo -= Parent_onCompanyProfileInfo;
            _parent.receiveTopListDataEvent -= Parent_receiveTopListDataEvent;
        }
    }
}
