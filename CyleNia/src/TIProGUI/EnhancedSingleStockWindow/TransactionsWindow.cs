/*
 * Shows a fixed dialog of six insider transaction types as checkable rows. The host supplies the
 * starting selection and receives the full set of checked types after every check change. The
 * form's ItemCheck handler rebuilds that set itself, because the list box reports a change before
 * its CheckedItems collection is updated. Closing the dialog by any route tells the host that the
 * filter popup is no longer in use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using InsiderTransactionType = CyleNia.ZenbeLio.InsiderTrade.InsiderTransactionType;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    public class TransactionsWindow : Form
    {
        /// <summary>
        /// The host supplies the initial filter list and receives each updated selection; the
        /// handler and the closing code check it for null before calling it.
        /// </summary>
        IInsiderFilterHost _eWinDock;

        private IContainer components;
        private CustomCheckedListBox customCheckedListBox1;
        private Button btnOK;

        public TransactionsWindow(IInsiderFilterHost eWin)
        {
            _eWinDock = eWin;
            StartPosition = FormStartPosition.CenterParent;
            InitializeComponent();
            Icon = GuiEnvironment.Icon;
            this.Font = GuiEnvironment.FontSettings;
            // This runs after InitializeComponent, so the shared font setting replaces the font
            // set in the designer code.
            customCheckedListBox1.Font = this.Font;
            // The order of these six rows fixes the indexes that setSelectedCheckboxes uses, so
            // reordering them means changing that switch too.
            customCheckedListBox1.Items.Add(new ListBoxObject("Buys", InsiderTransactionType.BUY));
            customCheckedListBox1.Items.Add(new ListBoxObject("Automatic Buys", InsiderTransactionType.A_BUY));
            customCheckedListBox1.Items.Add(new ListBoxObject("Acquisition (Non Open Market)", InsiderTransactionType.ACQ));
            customCheckedListBox1.Items.Add(new ListBoxObject("Sells", InsiderTransactionType.SELL));
            customCheckedListBox1.Items.Add(new ListBoxObject("Automatic Sells", InsiderTransactionType.A_SELL));
            customCheckedListBox1.Items.Add(new ListBoxObject("Disposition (Non Open Market)", InsiderTransactionType.DIS));
            setSelectedCheckboxes(_eWinDock.getSelectedFIlterList());

            // The handler is attached only after the rows are pre-checked, so the SetItemChecked
            // calls made during setup do not send partial lists to the host.
            customCheckedListBox1.ItemCheck += CustomCheckedListBox1_ItemCheck;
        }

        //track checked items manually since we're using objects here and not strings
        private void CustomCheckedListBox1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // CheckedItems still shows the old state here, so the set is built from NewValue plus
            // the rows already checked. For example, with Buys and Sells checked, checking
            // Automatic Buys gives [A_BUY, BUY, SELL]. Unchecking Sells first gathers [BUY, SELL],
            // and the branch below then removes SELL.
            List<InsiderTransactionType> selectedFilters = new List<InsiderTransactionType>();
            ListBoxObject lbo = (ListBoxObject)customCheckedListBox1.Items[e.Index];
            //taking the item being currently changes since this comes first before the itemcollection gets updated
            if (e.NewValue == CheckState.Checked)
            {
                ListBoxObject filterBox = lbo;
                selectedFilters.Add(filterBox.getTag());
            }
            //for existing filters that are selected
            CheckedListBox.CheckedItemCollection selectedFilterList = customCheckedListBox1.CheckedItems;
            for (int i = 0; i < selectedFilterList.Count; i++)
            {
                InsiderTransactionType f = ((ListBoxObject)selectedFilterList[i]).getTag();
                if (!selectedFilters.Contains(f))
                {
                    selectedFilters.Add(f);
                }
            }
            try
            {
                //the rest of the filters -- anything here is being unchecked this adds unchecked filters to the list
                InsiderTransactionType title2 = ((ListBoxObject)customCheckedListBox1.Items[e.Index]).getTag();
                if (e.NewValue == CheckState.Checked && !selectedFilters.Contains(title2))
                {
                    selectedFilters.Add(title2);
                }
                //just as a precaution
                else if (e.NewValue == CheckState.Unchecked && selectedFilters.Contains(title2))
                {
                    selectedFilters.Remove(title2);
                }
            }
            catch
            {

            }
            //send it
            if (_eWinDock != null)
            {
                // The host always gets the complete current selection, not just the row that
                // changed.
                _eWinDock.receiveCheckedFilters(selectedFilters);
            }
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Each type is mapped to its row index. Types without a case are skipped, and a repeated
        /// type just checks the same row again.
        /// </summary>
        private void setSelectedCheckboxes(List<InsiderTransactionType> filters)
        {
            foreach (InsiderTransactionType title in filters)
            {
                switch (title)
                {
                    case InsiderTransactionType.BUY:
                        customCheckedListBox1.SetItemChecked(0, true);
                        break;
                    case InsiderTransactionType.A_BUY:
                        customCheckedListBox1.SetItemChecked(1, true);
                        break;
                    case InsiderTransactionType.ACQ:
                        customCheckedListBox1.SetItemChecked(2, true);
                        break;
                    case InsiderTransactionType.SELL:
                        customCheckedListBox1.SetItemChecked(3, true);
                        break;
                    case InsiderTransactionType.A_SELL:
                        customCheckedListBox1.SetItemChecked(4, true);
                        break;
                    case InsiderTransactionType.DIS:
                        customCheckedListBox1.SetItemChecked(5, true);
                        break;
                    default:
                        break;
                }
            }
        }

        private void TransactionsWindow_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_eWinDock != null)
            {
                // This also runs when the window is closed from the title bar, not only through
                // the Done button, so the host's in-use flag is always cleared.
                _eWinDock.setFilterPopupInUse(false);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btnOK = new Button();
            this.customCheckedListBox1 = new CustomCheckedListBox();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Location = new Point(87, 177);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "Done";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new EventHandler(this.BtnOK_Click);
            // 
            // customCheckedListBox1
            // 
            this.customCheckedListBox1.CheckOnClick = true;
            this.customCheckedListBox1.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.customCheckedListBox1.FormattingEnabled = true;
            this.customCheckedListBox1.Location = new Point(12, 12);
            this.customCheckedListBox1.Name = "customCheckedListBox1";
            this.customCheckedListBox1.Size = new Size(232, 158);
            this.customCheckedListBox1.TabIndex = 0;
            // 
            // TransactionsWindow
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(256, 206);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.customCheckedListBox1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TransactionsWindow";
            this.Text = "Transaction Filters";
            this.FormClosing += new FormClosingEventHandler(this.TransactionsWindow_FormClosing);
            this.ResumeLayout(false);
        }
    }

    /// <summary>
    /// Pairs a display title with its transaction type. ToString returns the title, and that is the
    /// text the checked list box shows for the row.
    /// </summary>
    public class ListBoxObject
    {
        private string _title;
        private InsiderTransactionType _tag;

        public ListBoxObject(string title, InsiderTransactionType tag)
        {
            _title = title;
            _tag = tag;
        }

        public string getTitle()
        {
            return _title;
        }

        public InsiderTransactionType getTag()
        {
            return _tag;
        }

        public override string ToString()
        {
            return _title;
        }
    }
}
