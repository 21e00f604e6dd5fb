/*
 * Dialog that lists the open windows that take part in symbol linking, each with its link group,
 * and lets the user check windows and move them to the group picked in the combo box.
 * DisplayLinkedWindows rebuilds the list on every change and stores each form in its item's Tag,
 * which btnSetAllSelected reads back to call SetLinkChannel. It also records the active filter so
 * that a reassignment can keep the list filtered. The surfer is paused when the dialog is
 * constructed and resumed from the Close button; with the control box turned off, that button is
 * the visible way out.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Surfer;

namespace CyleNia.TIProGUI
{
    public partial class SymbolLinkingChannelsForm : Form
    {
        /// <summary>
        /// Decides where the window list comes from: a MainDockForm's child forms, or else every
        /// open form of the application.
        /// </summary>
        private readonly Form _parentForm;
        private List<Form> _formsList;
        /// <summary>
        /// Null or empty means no filter; btnSetAllSelected checks this to decide how to redraw
        /// after reassigning.
        /// </summary>
        private string _lastLinkChannelFilter = null;

        public SymbolLinkingChannelsForm( Form parentForm )
        {
            _parentForm = parentForm;

            InitializeComponent();
            SelectTheFont();
            PauseSurfing();

            foreach (KeyValuePair<string, Color> kvp in SymbolLinkChannels.Channels)
            {
                cboLinkChannels.Items.Add( kvp.Key );
            }

            // With no channels, SelectedItem stays null, and Set All Selected and Filter By then
            // do nothing.
            if (cboLinkChannels.Items.Count > 0)
                cboLinkChannels.SelectedIndex = 0;

            DisplayLinkedWindows();
        }

        private void DisplayLinkedWindows(string linkChannelFilter = null)
        {
            // first get the window list
            if (_parentForm is MainDockForm)
            {
                MainDockForm mainForm = _parentForm as MainDockForm;
                _formsList = mainForm.ChildForms;
            }
            else
            {
                // Disposed forms are dropped here, and checked again in the loop, because the
                // dock's child list is not filtered this way.
                _formsList = Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList();
            }

            // clear the display listview
            lstLinkedWindows.Items.Clear();

            // go through the list and populate the listview
            foreach (Form form in _formsList)
            {
                if (!form.IsDisposed)
                {
                    ISymbolLinkingChannel symbolLinkingForm = form as ISymbolLinkingChannel;
                    if (symbolLinkingForm != null)
                    {
                        var acceptSymbolLinking = form as IAcceptSymbolLinking;
                        // Forms without IAcceptSymbolLinking are always listed; those that have it
                        // appear only while LinkEnabled is true.
                        if (acceptSymbolLinking == null || acceptSymbolLinking.LinkEnabled)
                        { 
                            var linkChannel = symbolLinkingForm.GetLinkChannel();
                            // The rename happens before the filter test, so a window on channel
                            // "1" matches only a filter of "Default".
                            if (linkChannel == "1")
                                linkChannel = "Default";

                            // when filtering, skip windows that are not in the filtered link group
                            if (!string.IsNullOrEmpty(linkChannelFilter) && linkChannel != linkChannelFilter)
                            {
                                continue;
                            }

                            ListViewItem item = new ListViewItem( form.Text );
                            // The Tag is the only link from a row back to its window;
                            // btnSetAllSelected depends on it.
                            item.Tag = form;

                            var source = form as ISaveLayout;
                            if (source != null)
                            {
                                // GetIconId returns -1 when the icon cannot be converted, and the
                                // row is then shown without an image.
                                item.ImageIndex = GetIconId(source.WindowIconCache);
                            }
                            
                            ListViewItem.ListViewSubItem subItem = new ListViewItem.ListViewSubItem();
                            subItem.Text = linkChannel;

                            // Default rows keep the list's own colours. A channel missing from
                            // Channels leaves TryGetValue with an empty Color.
                            if (linkChannel != "Default")
                            {
                                Color backColor;
                                SymbolLinkChannels.Channels.TryGetValue(linkChannel, out backColor);

                                subItem.BackColor = backColor;

                                var foreColor = GradientInfo.AltColor(backColor);
                                subItem.ForeColor = foreColor;

                                // Without this, the sub-item's own colours are ignored and the row
                                // style is used instead.
                                item.UseItemStyleForSubItems = false;
                            }

                            item.SubItems.Add( subItem );

                            lstLinkedWindows.Items.Add( item );
                        }
                    }
                }
            }

            // check to see if we need to remove some space from the window column
            if (lstLinkedWindows.Items.Count > 0)
            {
                // Estimates whether a vertical scrollbar appears, counting one extra row for the
                // header. For example, with no scrollbar and the designer widths, 533 - 76 - 0 - 4
                // gives 453 for the first column. A 17-pixel scrollbar would take that down to
                // 436.
                var showScrollBar = (lstLinkedWindows.GetItemRect(0).Height * (lstLinkedWindows.Items.Count + 1)) > lstLinkedWindows.ClientRectangle.Height;
                // set the width of the columns
                lstLinkedWindows.Columns[0].Width = lstLinkedWindows.Width - lstLinkedWindows.Columns[1].Width - (showScrollBar ? SystemInformation.VerticalScrollBarWidth : 0) - 4;
            }

            _lastLinkChannelFilter = linkChannelFilter;
        }

        /// <summary>
        /// Adds the icon to both image lists at the same position, so one ImageIndex fits both
        /// views, and returns that index (the new count minus one). It returns -1 on failure.
        /// </summary>
        private int GetIconId(WindowIconCache source)
        {
            var icon = source.Icon;
            try
            {
                using (var newIcon = new Icon(icon, smallImageList.ImageSize))
                {
                    smallImageList.Images.Add(newIcon.ToBitmap());   
                }
                
                using (var newIcon = new Icon(icon, largeImageList.ImageSize))
                {
                    largeImageList.Images.Add(newIcon.ToBitmap());
                }

            }
            catch
            {
                // If the large list fails after the small one succeeded, the extra small image is
                // removed so that both lists keep equal counts and matching indexes.
                while (smallImageList.Images.Count > largeImageList.Images.Count)
                    smallImageList.Images.RemoveAt(largeImageList.Images.Count);

                return -1;
            }

            return smallImageList.Images.Count - 1;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            UnPauseSurfing();
            Close();
        }

        private void cboLinkChannels_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Owner-drawn: every item is painted in its channel colour, and the selected one in
            // bold. The box with no item chosen is drawn with index -1 (Mono does so at once).
            if (e.Index < 0) return;
            var text = ((ComboBox)sender).Items[e.Index].ToString();
            Color backColor;
            SymbolLinkChannels.Channels.TryGetValue(text, out backColor);
            // The text colour is derived from the channel colour, so each item is drawn on its own
            // group's background.
            var foreColor = GradientInfo.AltColor(backColor);

            e.Graphics.FillRectangle(new SolidBrush(backColor), e.Bounds);

            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
            {
                var reallyBoldFont = new Font(e.Font, FontStyle.Bold);
                e.Graphics.DrawString(text,
                    reallyBoldFont,
                    new SolidBrush(foreColor),
                    new Point(e.Bounds.X, e.Bounds.Y));
            }
            else
            {
                e.Graphics.DrawString(text,
                    e.Font,
                    new SolidBrush(foreColor),
                    new Point(e.Bounds.X, e.Bounds.Y));
            }
        }

        /// <summary>
        /// Acts on checked rows, not on the highlighted selection, and only on rows present in the
        /// current, possibly filtered, list.
        /// </summary>
        private void btnSetAllSelected_Click(object sender, EventArgs e)
        {
            if (cboLinkChannels.SelectedItem != null)
            {
                string selectedLinkChannel = cboLinkChannels.SelectedItem.ToString();

                foreach (ListViewItem item in lstLinkedWindows.Items)
                {
                    if (item.Checked)
                    {
                        ISymbolLinkingChannel symbolLinkingForm = ((Form)item.Tag) as ISymbolLinkingChannel;
                        if (symbolLinkingForm != null)
                            symbolLinkingForm.SetLinkChannel(selectedLinkChannel);
                    }
                }

                // With a filter active, the list switches to the group just assigned, so the
                // windows that were changed stay in view. Without a filter, the whole list is
                // redrawn with the new groups.
                if (!string.IsNullOrEmpty(_lastLinkChannelFilter))
                    DisplayLinkedWindows(selectedLinkChannel);
                else
                    DisplayLinkedWindows();
            }
        }

        private void btnFilterBy_Click(object sender, EventArgs e)
        {
            if (cboLinkChannels.SelectedItem != null)
            {
                DisplayLinkedWindows(cboLinkChannels.SelectedItem.ToString());
            }
        }

        private void btnClearFilter_Click(object sender, EventArgs e)
        {
            DisplayLinkedWindows();
        }

        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            // Only the check boxes change; the ListView selection is left alone.
            foreach (var lvItem in lstLinkedWindows.Items)
            {
                ((ListViewItem)lvItem).Checked = true;
            }
        }

        private void btnClearSelected_Click(object sender, EventArgs e)
        {
            foreach (var lvItem in lstLinkedWindows.Items)
            {
                ((ListViewItem)lvItem).Checked = false;
            }
        }

        private void PauseSurfing()
        {
            SurfManager surfer = SurfManager.Instance();
            if (surfer != null && surfer.IsRunning)
            {
                //do not change the surfer pause count to 1
                // we want to tell it to pause as long as this dialog is open
                surfer.Stop(true);
            }
        }

        private void UnPauseSurfing()
        {
            SurfManager surfer = SurfManager.Instance();
            if (surfer != null && surfer.Paused)
            {
                //do not change the surfer UnPause count to 1
                // its possible the surfer was paused somewhere else before this dialog was opened
                // such as in the Output window for Scripting Output                    
                surfer.Start(false);
            }
        }

        private void SelectTheFont()
        {
            // Only the form's direct child controls get the font; this dialog has no nested
            // containers.
            Font = GuiEnvironment.FontSettings;
            foreach (Control control in Controls)
            {
                control.Font = GuiEnvironment.FontSettings;
            }
        }

        /// <summary>
        /// Repeats the column sizing from DisplayLinkedWindows after the user resizes the dialog;
        /// any exception during sizing is ignored.
        /// </summary>
        private void SymbolLinkingChannelsForm_ResizeEnd(object sender, EventArgs e)
        {
            try
            {
                // check to see if we need to remove some space from the window column
                if (lstLinkedWindows.Items.Count > 0)
                {
                    var showScrollBar = (lstLinkedWindows.GetItemRect(0).Height*(lstLinkedWindows.Items.Count + 1)) > lstLinkedWindows.ClientRectangle.Height;
                    // set the width of the columns
                    lstLinkedWindows.Columns[0].Width = lstLinkedWindows.Width - lstLinkedWindows.Columns[1].Width - (showScrollBar ? SystemInformation.VerticalScrollBarWidth : 0) - 4;
                }
            }
            catch
            {
                
            }
        }
    }
}
