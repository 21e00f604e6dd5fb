/*
 * Shows one index quote as a small coloured tile. The panel listens to the shared IndexManager,
 * picks its own symbol out of each list it is sent, and writes the name, last price, change and
 * percent change into five labels. The background comes from a two-stop gradient that runs from
 * white at zero to green for gains or red for losses, scaled by the quote's MaxChange, and every
 * label gets a matching foreground colour. After each update is shown, the Updated event fires,
 * and Snapshot reads back what the labels hold. Click and MouseDoubleClick are rerouted so that a
 * click on any label counts as a click on the tile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Web;
using CyleNia.ZenbeLio;
using static CyleNia.TIProGUI.GuiEnvironment;



namespace CyleNia.TIProGUI
{
    public class IndexPanel : UserControl
    {
        /// <summary>
        /// Keeps the symbol this tile filters on; the subscription to the shared manager is removed
        /// again in Dispose.
        /// </summary>
        public IndexPanel(string symbol)
        {
            _indexManager = IndexManager.Instance;
            _indexManager.receiveIndexEvent += _indexManager_receiveIndexEvent;
            _symbol = symbol;
            InitializeComponent();
            LabelsStayVisible(true);
        }

        void _indexManager_receiveIndexEvent(List<IndicesData> data)
        {
            // Work is done only when the event arrives off the UI thread. The update is then
            // queued with BeginInvoke, so the labels are written on the thread that owns them and
            // the manager's thread does not wait. A call that is already on the UI thread does
            // nothing.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(() =>
                    {
                        var tempList = new List<IndicesData>();
                        tempList = data;
                        var indexData = GetSymbolData(tempList,_symbol);
                        // A list without this tile's symbol yields a fresh IndicesData whose
                        // Symbol fails this test, so the tile keeps its last values.
                        if (!string.IsNullOrEmpty(indexData.Symbol))
                        {
                            try
                            {
                                LabelsStayVisible(true);
                                var name = indexData.Name;
                                var thisChange = indexData.Change;
                                var thisLast = indexData.Last;
                                var thisPercentChange = indexData.PercentChange;
                                var thisMaxChange = indexData.MaxChange;
                                var addDash = "";
                                                               
                                var arrow = "";
                                // A negative change gets a down arrow and no sign prefix, because
                                // the number format already writes the minus. When GetColor
                                // returns no colour, the arrow stays empty and the colours are
                                // unchanged.
                                if (thisChange < 0)
                                {
                                    var gradientBars = GetColor(thisChange, thisMaxChange);
                                    var colour = gradientBars.color;
                                    if (colour != null)
                                    {
                                        var c = (Color)colour;
                                        var foreColor = GradientInfo.AltColor(c);                                        
                                        arrow = HttpUtility.HtmlDecode("&#9660;");
                                        SetColor(c, foreColor);
                                    }
                                    
                                }
                                // For a gain the '+' is added by hand, since {0:0.00} prints none.
                                // A change of exactly zero takes neither branch, so the arrow is
                                // empty and the tile keeps the colours of the last nonzero update.
                                if (thisChange > 0)
                                {
                                    
                                    var gradientBars = GetColor(thisChange, thisMaxChange);
                                    var colour = gradientBars.color;
                                    if (colour != null)
                                    {

                                        var c = (Color)colour;
                                        var foreColor = GradientInfo.AltColor(c);                                       
                                        addDash = "+";
                                        arrow = HttpUtility.HtmlDecode("&#9650;");
                                        SetColor(c, foreColor);
                                    }

                                    
                                }

                                lblSymbol.Text = name;
                                lblArrow.Text = arrow;
                                // Two decimals everywhere: a change of 1.5 with a percent of 0.75
                                // shows '+1.50' and '+0.75%', and a change of -1.2 shows '-1.20'.
                                lblChange.Text = addDash + String.Format("{0:0.00}", thisChange);
                                lblLast.Text = String.Format("{0:0.00}", thisLast);
                                lblChangePercent.Text = addDash + String.Format("{0:0.00}", thisPercentChange) + "%";
                                // Raised only after every label is written, so a handler that
                                // calls Snapshot sees the new quote.
                                Updated?.Invoke(this, EventArgs.Empty);
                            }
                            catch (Exception)
                            {

                            }
                            
                        }
                    }));
            }
            
        }

        public string GetSymbol()
        {
            return _symbol;
        }

        /// <summary>Raised on the UI thread after a new quote is shown.</summary>
        public event EventHandler Updated;

        /// <summary>What the tile shows now; the strings are empty before the first quote.</summary>
        public IndexPanelSnapshot Snapshot()
        {
            // Reads the labels rather than stored numbers, so the result holds exactly the
            // formatted text, including '+' and '%'. Fore is taken from lblSymbol, which SetColor
            // keeps equal to the other labels.
            return new IndexPanelSnapshot
            {
                Name = lblSymbol.Text,
                Arrow = lblArrow.Text,
                Change = lblChange.Text,
                Last = lblLast.Text,
                Percent = lblChangePercent.Text,
                Back = BackColor,
                Fore = lblSymbol.ForeColor,
            };
        }
        /// <summary>
        /// Pairs the gradient built for one quote with the colour picked from it; color stays null
        /// when no colour applies.
        /// </summary>
        private struct GradientColor
        {
            public GradientInfo inf;
            public Color? color;
        }

        /// <summary>
        /// Builds a two-stop gradient with white at zero and the coloured stop at the quote's
        /// MaxChange on the side the change falls on, then asks it for the colour at the change.
        /// With a change of 2 and a MaxChange of 4, the lookup is at 2 on a scale from 0 (white) to
        /// 4 (green). A null input or a zero change returns a GradientColor with no colour.
        /// </summary>
        private GradientColor GetColor(double? change, double? maxChange)
        {
            GradientInfo inf = new GradientInfo();
            GradientColor gc;
            gc = new GradientColor();
            Color? c;
            c = null;
            if (change.HasValue && maxChange.HasValue)
            {
                if (change < 0)
                {
                    // MaxChange is negated to place the red stop below zero, so it must be given
                    // as a positive size for the lookup to lie between the stops.
                    double negValue = -1 * ((double)maxChange.Value);
                    double newChange = (double)change.Value;
                    inf.Add(0, Color.White);
                    inf.Add(negValue, Color.Red);
                    c = inf.GetColor(newChange);
                    gc.inf = inf;
                    gc.color = c;
                }
                else if (change > 0)
                {
                    double posValue = (double)maxChange.Value;
                    double newChange = (double)change.Value;
                    inf.Add(posValue, Color.Green);
                    inf.Add(0, Color.White);
                    c = inf.GetColor(newChange);
                    gc.inf = inf;
                    gc.color = c;
                }

            }
            return gc;
        }
                
        /// <summary>
        /// Sets all five labels together; both the constructor and each shown quote pass true.
        /// </summary>
        private void LabelsStayVisible(bool keepVisible)
        {
            lblSymbol.Visible = keepVisible;
            lblLast.Visible = keepVisible;
            lblChange.Visible = keepVisible;
            lblChangePercent.Visible = keepVisible;
            lblArrow.Visible = keepVisible;
        }
         /// <summary>
         /// The panel's own background carries the gradient colour and every label gets the same
         /// foreground, which is why Snapshot reads only lblSymbol.ForeColor.
         /// </summary>
         private void SetColor(Color c, Color foreColor)
         {
             BackColor = c;
             lblSymbol.ForeColor = foreColor;
             lblLast.ForeColor = foreColor;
             lblChange.ForeColor = foreColor;
             lblChangePercent.ForeColor = foreColor;
             lblArrow.ForeColor = foreColor;
         }
        /// <summary>
        /// Every label is AutoSize, so each one resizes to fit the new font.
        /// </summary>
        public void ChangeFont(Font font)
        {
            lblChange.Font = font;
            lblChangePercent.Font = font;
            lblLast.Font = font;
            lblSymbol.Font = font;
            lblArrow.Font = font;
            this.Font = font;
        }
        /// <summary>
        /// Searches a copy made by ToList and returns the first item whose Symbol equals the given
        /// one (string == is ordinal and case-sensitive), or a new IndicesData when none matches.
        /// </summary>
        IndicesData GetSymbolData(List<IndicesData> tempList, string symbol)
        {
            IndicesData idx;
            idx = new IndicesData();
            foreach (var i in tempList.ToList<IndicesData>())
            {
                
                if (i.Symbol == symbol)
                {
                    idx = i;
                    break;
                }
            }
            return idx;
        }
        //We need new events to handle clicks on child UserControls
        public new event EventHandler Click
        {
            //This runs when the event handler is attached, adding it to the standard UserControl.Click
            add
            {
                // Hooks the handler on the panel and on each child present now. Controls already
                // holds the five labels from InitializeComponent, so a click anywhere on the tile
                // reaches the subscriber. A control added later would not get handlers attached
                // before it was added.
                base.Click += value;
                foreach (Control c in Controls)
                {
                    c.Click += value;
                }
            }
            //This runs when the event handler is detached
            remove
            {
                // Removal must cover the same children as add, or the labels keep calling a
                // handler the caller believes is gone.
                base.Click -= value;
                foreach (Control c in Controls)
                {
                    c.Click -= value;
                }
            }
        }
        //We need this event to handle double clicks on this user control
        public new event MouseEventHandler MouseDoubleClick
        {
            //This runs when the event handler is attached, adding it to the standard UserControl.MouseDoubleClick
            add
            {
                // Same forwarding as Click. A double click on a label arrives with that label as
                // sender, and its MouseEventArgs coordinates are relative to the label, not the
                // panel.
                base.MouseDoubleClick += value;
                foreach (Control c in Controls)
                {
                    c.MouseDoubleClick += value;
                }
            }
            //This runs when the event handler is detached
            remove
            {
                base.MouseDoubleClick -= value;
                foreach (Control c in Controls)
                {
                    c.MouseDoubleClick -= value;
                }
            }
        }


        #region Designer

        private IContainer components = null;
        /// <summary>
        /// The singleton whose event feeds this tile; it is kept in a field so that Dispose can
        /// unsubscribe.
        /// </summary>
        private IndexManager _indexManager;
        private string _symbol;
        private Label lblLast;
        private Label lblSymbol;
        private Label lblChangePercent;
        private Label lblChange;
        private Label lblArrow;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Unhooking from the singleton drops its reference to this panel, so a disposed tile
            // is no longer kept alive or called.
            if (disposing && _indexManager != null)
                _indexManager.receiveIndexEvent -= _indexManager_receiveIndexEvent;
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblLast = new System.Windows.Forms.Label();
            this.lblSymbol = new System.Windows.Forms.Label();
            this.lblChangePercent = new System.Windows.Forms.Label();
            this.lblChange = new System.Windows.Forms.Label();
            this.lblArrow = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblLast
            // 
            this.lblLast.AutoSize = true;
            this.lblLast.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.lblLast.Location = new System.Drawing.Point(0, 18);
            this.lblLast.Margin = new System.Windows.Forms.Padding(0);
            this.lblLast.Name = "lblLast";
            this.lblLast.Size = new System.Drawing.Size(43, 13);
            this.lblLast.TabIndex = 0;
            this.lblLast.Text = "            ";
            this.lblLast.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // lblSymbol
            // 
            this.lblSymbol.AutoSize = true;
            this.lblSymbol.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.lblSymbol.Location = new System.Drawing.Point(0, 1);
            this.lblSymbol.Margin = new System.Windows.Forms.Padding(0, 0, 0, 1);
            this.lblSymbol.Name = "lblSymbol";
            this.lblSymbol.Size = new System.Drawing.Size(34, 13);
            this.lblSymbol.TabIndex = 1;
            this.lblSymbol.Text = "         ";
            // 
            // lblChangePercent
            // 
            this.lblChangePercent.AutoSize = true;
            this.lblChangePercent.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.lblChangePercent.Location = new System.Drawing.Point(67, 18);
            this.lblChangePercent.Margin = new System.Windows.Forms.Padding(0);
            this.lblChangePercent.Name = "lblChangePercent";
            this.lblChangePercent.Size = new System.Drawing.Size(43, 13);
            this.lblChangePercent.TabIndex = 3;
            this.lblChangePercent.Text = "            ";
            this.lblChangePercent.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            // 
            // lblChange
            // 
            this.lblChange.AutoSize = true;
            this.lblChange.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.lblChange.Location = new System.Drawing.Point(70, 1);
            this.lblChange.Margin = new System.Windows.Forms.Padding(0, 0, 0, 1);
            this.lblChange.Name = "lblChange";
            this.lblChange.Size = new System.Drawing.Size(31, 13);
            this.lblChange.TabIndex = 4;
            this.lblChange.Text = "        ";
            // 
            // lblArrow
            // 
            this.lblArrow.AutoSize = true;
            this.lblArrow.ForeColor = System.Drawing.Color.White;
            this.lblArrow.Location = new System.Drawing.Point(53, 3);
            this.lblArrow.Name = "lblArrow";
            this.lblArrow.Size = new System.Drawing.Size(11, 13);
            this.lblArrow.TabIndex = 5;
            this.lblArrow.Text = "*";
            // 
            // IndexPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.lblArrow);
            this.Controls.Add(this.lblChange);
            this.Controls.Add(this.lblChangePercent);
            this.Controls.Add(this.lblSymbol);
            this.Controls.Add(this.lblLast);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            this.Margin = new System.Windows.Forms.Padding(1);
            this.Name = "IndexPanel";
            this.Size = new System.Drawing.Size(115, 34);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion


        #endregion

    }
}
