/*
 * Shows a borderless, multi-step help popup built from a list of messages, one step at a time.
 * Each step sets the title, the description, the button caption, the "Step n of m" footer and the
 * window position. The button advances CurrentStep and closes the form with DialogResult.OK after
 * the last step. The outline is painted by hand: everything painted LimeGreen is made transparent
 * by the TransparencyKey. This leaves a bordered panel starting 10px below the top, plus a small
 * upward arrow above it.
 */
namespace CyleNia.TIProGUI.Charting.Controls.CustomHelpTooltip {
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;
    using CyleNia.TIProGUI.Charting.Controls.RoundedButton;

    public partial class CustomHelpTooltipModal :Form {

        /// <summary>
        /// Fill color of the panel, the arrow's inside and the label backgrounds, so the labels
        /// blend into the panel.
        /// </summary>
        private Color SelectedMainColor { get; set; } = Color.FromArgb(241, 250, 255);

        /// <summary>
        /// Color of the 2px frame and of the arrow's outline.
        /// </summary>
        private Color SelectedBorderColor { get; set; } = Color.FromArgb(118, 170, 202);

        /// <summary>
        /// Zero-based index into Messages. Only Button_Clicked changes it, and only ever upward.
        /// </summary>
        private int CurrentStep { get; set; } = 0;

        private List<CustomHelpTooltipMessageModel> Messages { get; set; } = new List<CustomHelpTooltipMessageModel>();

        public CustomHelpTooltipModal(CustomHelpTooltipSettingsModel settings) {

            InitializeComponent();
            this.Icon = GuiEnvironment.DefaultIcon.Icon;
            // Pixels painted in this color become see-through. This is why OnPaintBackground
            // floods the client area with LimeGreen first.
            this.TransparencyKey = Color.LimeGreen;
            this.lbl_Title.BackColor = this.SelectedMainColor;
            this.lbl_Title.ForeColor = Color.FromArgb(131, 139, 146);
            this.lbl_Description.BackColor = this.SelectedMainColor;
            this.lbl_Description.ForeColor = Color.Black;
            this.lbl_Footer.BackColor = this.SelectedMainColor;
            this.lbl_Footer.ForeColor = Color.FromArgb(131, 139, 146);

            this.button.BackColor = Color.White;
            this.button.ForeColor = Color.FromArgb(90, 96, 105);
            this.button.BorderColor = Color.FromArgb(90, 96, 105);
            this.button.FlatStyle = FlatStyle.Flat;
            this.button.FlatAppearance.BorderSize = 0;
            
            this.FormBorderStyle = FormBorderStyle.None;
            this.Messages = settings.Messages;
            // Applies the first message before the form is shown. With an empty list this does
            // nothing, and the designer texts remain.
            SetMessageForCurrentStep();
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            e.Graphics.FillRectangle(Brushes.LimeGreen, new RectangleF(0, 0, this.ClientSize.Width, this.ClientSize.Height));

            using(var g = Graphics.FromHwnd(Handle)) {

                // g draws straight on the window, so it is held to the area this paint renews.
                g.SetClip(e.ClipRectangle);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The outer panel starts at y=10, so the 10px strip above it stays LimeGreen and
                // transparent, except where OnPaint draws the arrow.
                var rect = new Rectangle(0, 10, this.ClientSize.Width, this.ClientSize.Height - 10);

                // With radius 0, CreatePath gives a plain rectangle.
                using(var gp = CreatePath(rect, 0)) {

                    var borderColorBrush = new SolidBrush(this.SelectedBorderColor);
                    g.FillPath(Brushes.LimeGreen, gp);
                    var r = new Region(gp);
                    e.Graphics.FillRegion(borderColorBrush, r);

                }

                // Inset by 2px on every side, so filling this path in the main color leaves a 2px
                // frame of border color.
                rect = new Rectangle(2, 12, this.ClientSize.Width - 4, this.ClientSize.Height - 14);

                using(var gp = CreatePath(rect, 0)) {

                    var borderColorBrush = new SolidBrush(this.SelectedMainColor);
                    g.FillPath(Brushes.LimeGreen, gp);
                    var r = new Region(gp);
                    e.Graphics.FillRegion(borderColorBrush, r);

                }

            }

        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);

            // The upper triangle, in the border color, peaks at y=0. The lower one, in the main
            // color, is shifted 2px down. Together they give an arrow with a 2px outline that
            // merges into the panel's frame at y=10.
            var downArrow = new[] { new Point(10, 12), new Point(20, 2), new Point(30, 12) };
            var upArrow = new[] { new Point(10, 10), new Point(20, 0), new Point(30, 10) };

            var color = new SolidBrush(SelectedMainColor);
            var borderColor = new SolidBrush(SelectedBorderColor);
            e.Graphics.FillPolygon(borderColor, upArrow);
            e.Graphics.FillPolygon(color, downArrow);

            var pen = new Pen(Color.FromArgb(237, 243, 245));
            // Draws a faint horizontal divider between the description area and the footer and
            // button.
            e.Graphics.DrawLine(pen, 10, 132, 280, 132);
            color.Dispose();
            borderColor.Dispose();
        }


        private void Form_Load(object sender, System.EventArgs e) {
            this.FormBorderStyle = FormBorderStyle.None;
            this.BackColor = Color.LimeGreen;
            this.ForeColor = Color.LimeGreen;

            // Re-applies the current message's position once the form is loading, so the window
            // lands at that message's Top and Left.
            if (this.Messages.Count <= CurrentStep) {
                return;
            }

            var message = this.Messages[CurrentStep];

            this.Top = message.Top;
            this.Left = message.Left;
        }

        private void Button_Clicked(object sender, System.EventArgs e) {
            // For example, with 3 messages, clicks at steps 0 and 1 advance the step, and the
            // click at step 2 closes the form with OK. An empty list closes on the first click,
            // because 0 >= -1. Because this button is also the CancelButton, pressing Escape
            // behaves the same way.
            if (this.CurrentStep >= this.Messages.Count - 1) {
                this.DialogResult = DialogResult.OK;
            } else {
                CurrentStep++;
                // Keeps the modal form open while moving to the next step.
                this.DialogResult = DialogResult.None;

                SetMessageForCurrentStep();
            }
        }

        private void SetMessageForCurrentStep() {

            // Guards against an index beyond the list, which covers an empty list.
            if (this.Messages.Count <= CurrentStep) {
                return;
            }

            var message = this.Messages[CurrentStep];

            this.Top = message.Top;
            this.Left = message.Left;
            lbl_Title.Text = message.Title;
            lbl_Description.Text = message.Description;
            button.Text = message.ButtonText;

            if (this.Messages.Count > 1) {
                // For example, the second of three messages gives "Step 2 of 3". A single message
                // shows no footer.
                lbl_Footer.Text = "Step " + (CurrentStep + 1) + " of " + this.Messages.Count;
            } else {
                lbl_Footer.Text = string.Empty;
            }

        }

        /// <summary>
        /// Builds a closed path for rect. A positive nRadius is used as the width and height of
        /// each corner arc, so it acts as the corner diameter. Zero or a negative value gives a
        /// plain rectangle.
        /// </summary>
        public GraphicsPath CreatePath(Rectangle rect, int nRadius) {
            var roundedRect = new GraphicsPath();
            roundedRect.StartFigure();

            if (nRadius > 0) {
                roundedRect.AddArc(rect.X, rect.Y, nRadius, nRadius, 180, 90);
                roundedRect.AddArc(rect.Right - nRadius, rect.Y, nRadius, nRadius, 270, 90);
                roundedRect.AddArc(rect.Right - nRadius, rect.Bottom - nRadius, nRadius, nRadius, 0, 90);
                roundedRect.AddArc(rect.X, rect.Bottom - nRadius, nRadius, nRadius, 90, 90);
            }
            else
                roundedRect.AddRectangle(rect);
            roundedRect.CloseFigure();
            return roundedRect;
        }
    }
}
