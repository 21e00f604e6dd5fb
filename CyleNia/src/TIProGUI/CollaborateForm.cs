using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The classic share dialog. It shows a window's link (ConfigString) to copy and pass on; OK
    /// takes a link pasted in its place, so ConfigString becomes the configuration in that link.
    /// SetCloudOptions makes it a plain "copy this cloud link" box without OK.
    /// </summary>
    public class CollaborateForm : Form
    {
        private readonly TextBox _linkTextBox = new TextBox();
        private readonly Label _promptLabel = new Label();
        private readonly Label _warningLabel = new Label();
        private readonly Button _copyButton = new Button();
        private readonly Button _okButton = new Button();
        private readonly Button _cancelButton = new Button();
        private string _configString = "";

        public CollaborateForm()
        {
            Icon = GuiEnvironment.Icon;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(520, 200);
            Font = GuiEnvironment.FontSettings ?? Font;

            _promptLabel.Text = "Copy this link to share it, or paste a link you were given and press OK.";
            _promptLabel.Location = new Point(10, 10);
            _promptLabel.Size = new Size(500, 20);
            _promptLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _linkTextBox.Multiline = true;
            _linkTextBox.ScrollBars = ScrollBars.Vertical;
            _linkTextBox.Location = new Point(10, 34);
            _linkTextBox.Size = new Size(500, 90);
            _linkTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

            _warningLabel.Text = "This strategy uses a private symbol list. Others who open the link will not see that list.";
            _warningLabel.ForeColor = Color.DarkRed;
            _warningLabel.Location = new Point(10, 128);
            _warningLabel.Size = new Size(500, 32);
            _warningLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _warningLabel.Visible = false;

            _copyButton.Text = "Copy";
            _copyButton.Location = new Point(10, 166);
            _copyButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _copyButton.Click += delegate
            {
                if (_linkTextBox.Text.Length > 0)
                    Clipboard.SetText(_linkTextBox.Text);
            };

            _okButton.Text = "OK";
            _okButton.DialogResult = DialogResult.OK;
            _okButton.Location = new Point(354, 166);
            _okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            _cancelButton.Text = "Cancel";
            _cancelButton.DialogResult = DialogResult.Cancel;
            _cancelButton.Location = new Point(435, 166);
            _cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            AcceptButton = _okButton;
            CancelButton = _cancelButton;
            Controls.AddRange(new Control[] { _promptLabel, _linkTextBox, _warningLabel, _copyButton, _okButton, _cancelButton });
            FormClosing += CollaborateForm_FormClosing;
        }

        /// <summary>
        /// Set to the link to show. After OK it is the configuration in the link the box then
        /// holds ("" when the box was emptied).
        /// </summary>
        public string ConfigString
        {
            get { return _configString; }
            set
            {
                _configString = value ?? "";
                _linkTextBox.Text = _configString;
            }
        }

        /// <summary>
        /// Shows the warning that the shared strategy uses a private list.
        /// </summary>
        public bool ShowWarning
        {
            get { return _warningLabel.Visible; }
            set { _warningLabel.Visible = value; }
        }

        /// <summary>
        /// A cloud link is only copied: OK goes and Cancel becomes Close.
        /// </summary>
        public void SetCloudOptions()
        {
            _promptLabel.Text = "Copy this link to share it.";
            _linkTextBox.ReadOnly = true;
            _okButton.Visible = false;
            _cancelButton.Text = "Close";
            AcceptButton = _cancelButton;
        }

        private void CollaborateForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
                _configString = FormatConfigString(_linkTextBox.Text.Trim());
        }

        /// <summary>
        /// The configuration in a link: the text after the first '?' when there is one, otherwise
        /// the text itself. For example "https://host/Alerts.html?O=1&amp;Sh=1" gives "O=1&amp;Sh=1".
        /// </summary>
        public static string FormatConfigString(string link)
        {
            if (string.IsNullOrEmpty(link))
                return "";
            int question = link.IndexOf('?');
            return question < 0 ? link : link.Substring(question + 1);
        }

        /// <summary>
        /// A copy of the image drawn at the given size.
        /// </summary>
        public static Image resizeImage(Image image, Size size)
        {
            if (null == image || size.Width <= 0 || size.Height <= 0)
                return image;
            Bitmap result = new Bitmap(size.Width, size.Height);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, size.Width, size.Height);
            }
            return result;
        }
    }
}
