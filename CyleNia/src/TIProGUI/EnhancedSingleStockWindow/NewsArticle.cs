/*
 * Shows one news headline as a bordered card with a title and a source line, and opens the
 * article's web link when any part of the card is clicked. Opening a link marks the card read,
 * which shows a vertical "Read" strip and tints the background. It also records the article
 * through GuiEnvironment, so a later card built from that data can start out read. The parent
 * sizes cards through SetWidth or SetOriginalWidth; outside those calls, any size change of the
 * auto-sized title label resizes the card to fit the title.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    public partial class NewsArticle : UserControl
    {
        private NewsData _newsData;
        private bool _isRead = false;
        /// <summary>
        /// Card height from the designer, captured before the title text is set; SetWidth adds the
        /// title's extra wrapped height to it.
        /// </summary>
        private int _originalHeight;
        /// <summary>
        /// Title width plus 30, set by lblTitle_Resize; SetWidth caps to it when not stretching and
        /// SetOriginalWidth restores it.
        /// </summary>
        private int _originalWidth;
        /// <summary>
        /// True while SetWidth or SetOriginalWidth resize the card, so lblTitle_Resize doesn't
        /// overwrite the chosen width.
        /// </summary>
        private bool _dontAutoResize = false;
        const int MIN_WIDTH = 150;
        const int TITLE_LINE_HEIGHT = 16;

        public NewsArticle(NewsData newsData)
        {
            _newsData = newsData;
            InitializeComponent();
            _originalHeight = Height;
            // newsData must not be null here, since UpdateLabels reads its fields; setting the
            // title text resizes the label, which sets the card width through lblTitle_Resize.
            UpdateLabels();
            IsRead = GuiEnvironment.IsNewsArticleRead(_newsData);
        }

        public NewsData NewsData
        {
            get { return _newsData; }
            set
            {
                _newsData = value;
                // A null value, as ClearArticles assigns before disposing, only drops the data and
                // leaves the labels and read state as they were.
                if (value != null)
                {
                    UpdateLabels();
                    IsRead = GuiEnvironment.IsNewsArticleRead(_newsData);
                }
            }
        }

        public bool IsRead
        {
            get { return _isRead; }
            set
            {
                _isRead = value;
                if (IsRead)
                {
                    lblRead.Visible = true;
                    BackColor = lblRead.BackColor;
                }
                else
                {
                    lblRead.Visible = false;
                    BackColor = Color.White;
                }
            }
        }

        //If true, the width may exceed the original width
        public void SetWidth(int width, bool stretch)
        {
            if (width > _originalWidth && !stretch)
                width = _originalWidth;

            // The minimum is applied after the cap, so a card whose original width is under 150
            // still gets 150.
            if (width < MIN_WIDTH)
                width = MIN_WIDTH;

            _dontAutoResize = true;
            Width = width;

            // Capping the label width makes the auto-sized title wrap, and a maximum height of 0
            // leaves its height free; e.g. a 32-pixel wrapped title adds 16 to the original
            // height.
            lblTitle.MaximumSize = new Size(Width - lblTitle.Left - 5, 0);
            Height = _originalHeight + (lblTitle.Height - TITLE_LINE_HEIGHT);
            _dontAutoResize = false;
        }

        public void SetOriginalWidth()
        {
            _dontAutoResize = true;
            Width = _originalWidth;

            lblTitle.MaximumSize = new Size(Width - lblTitle.Left - 5, 0);
            Height = _originalHeight;
            _dontAutoResize = false;
        }

        private void UpdateLabels()
        {
            lblTitle.Text = _newsData.Title;
            lblSource.Text = _newsData.NewsSource;
        }

        private void OpenLink()
        {
            // Only absolute http or https links are opened; anything else returns at once and the
            // card stays unread.
            if (!Uri.TryCreate(_newsData.Link, UriKind.Absolute, out Uri linkUri) ||
                (linkUri.Scheme != Uri.UriSchemeHttp && linkUri.Scheme != Uri.UriSchemeHttps))
                return;

            Process.Start(linkUri.AbsoluteUri);
            this.IsRead = true;

            GuiEnvironment.AddNewsArticleRead(_newsData);
        }

        private void lblTitle_Resize(object sender, EventArgs e)
        {
            if (_dontAutoResize)
                return;

            Width = lblTitle.Width + 30;
            _originalWidth = Width;
        }

        private void NewsArticle_Click(object sender, EventArgs e)
        {
            OpenLink();
        }

        private void lblTitle_Click(object sender, EventArgs e)
        {
            OpenLink();
        }

        private void lblSource_Click(object sender, EventArgs e)
        {
            OpenLink();
        }

        private void lblRead_Paint(object sender, PaintEventArgs e)
        {
            // Moves the origin to the strip's bottom and rotates 270 degrees so the text runs
            // bottom to top; the offset centres it against the designer height of 46, e.g. a
            // 66-pixel strip gives 10 and draws at 18.
            e.Graphics.TranslateTransform(0, lblRead.Height);
            e.Graphics.RotateTransform(270);
            int offset = (lblRead.Height - 46)/2;
            e.Graphics.DrawString("Read", (sender as Label).Font, Brushes.Black, 8 + offset, 2);
        }

        public void SetFontSize(float title, float source)
        {
            SuspendLayout();
            // The new fonts resize the auto-sized title label, which fires lblTitle_Resize and
            // resets the card width and _originalWidth.
            lblTitle.Font = new Font(GuiEnvironment.FontSettings.Name, title, lblTitle.Font.Style);
            lblSource.Font = new Font(GuiEnvironment.FontSettings.Name, source, lblSource.Font.Style);
            ResumeLayout();
        }
    }
}
