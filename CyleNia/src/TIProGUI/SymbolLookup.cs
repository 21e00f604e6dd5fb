/*
 * Provides a symbol entry box that, after a pause in typing, queries a lookup service and shows
 * the returned lines in a popup list to pick from. Either a text box or a combo box is active,
 * chosen once in the constructor, and most methods branch on _comboBox to use the right one. A
 * text change restarts timerKeystroke; its tick sends an HTTP GET whose response lines are
 * marshalled back to the UI thread, fill the owner-drawn list box and open the popup. Picking a
 * row, or pressing Enter in the box (or Tab in the text box), raises symbolSelected, while
 * _showLookup, _dontUpdateLookup and _running decide whether late responses and text set from code
 * may open the popup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyleNia.TIProGUI.Surfer;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Implements the ListBox user control that shows symbol suggestions from the lookup service.
    /// </summary>
    public class SymbolLookup : UserControl
    {
        /// <summary>
        /// Sits inside _containerControl below _instructionsLabel; the container is wrapped by
        /// _host, the popup's only item, so UpdateListBox keeps the list, popup and host widths
        /// equal.
        /// </summary>
        private ListBox _lstSymbolLookup;
        private ToolStripDropDown _popup;
        private ToolStripControlHost _host;
        private UserControl _containerControl;
        private Label _instructionsLabel;
        /// <summary>
        /// True from a successful ShowAutoComplete until HideAutoComplete runs or the popup closes
        /// by any other route.
        /// </summary>
        bool _autoCompleteShown;
        /// <summary>
        /// While set, both TextChanged handlers return before touching the timer; SetSymbol sets it
        /// around its own text write unless showLookup is true, and a combo drop-down selection
        /// sets it too.
        /// </summary>
        bool _dontUpdateLookup;
        /// <summary>
        /// Marks that _dontUpdateLookup came from a combo selection commit, so
        /// cboSymbol_TextChanged clears both flags after suppressing the first text change that
        /// follows.
        /// </summary>
        bool _selectionChanged;
        private bool _symbolLinking;

        /// <summary>
        /// Set when the entry text becomes non-empty and cleared on commit or empty text; a tick or
        /// response arriving while it is false is dropped.
        /// </summary>
        private bool _showLookup;
        private bool _comboBox;
        /// <summary>
        /// Replaced in the constructor only by a non-null, non-empty apiURL.
        /// </summary>
        private string _apiURL = "https://www.symbols.example/ajax/symbol.php"; // default: symbol lookup
        /// <summary>
        /// Sent as the limit query parameter; replaced only by a positive constructor argument.
        /// </summary>
        private int _symbolLimit   = 10; // default: show at most 10 symbols in the lookup
        /// <summary>
        /// Becomes timerKeystroke.Interval, the debounce delay; replaced only by a positive
        /// constructor argument.
        /// </summary>
        private int _keystrokePause = 500; // default: wait 500 ms after a keystroke before lookup
        /// <summary>
        /// Cleared by UnsubscribeEvents so pending ticks and responses that arrive afterwards do
        /// nothing.
        /// </summary>
        private bool _running = true;

        private const int LISTBOX_WIDTH = 300;
        /// <summary>
        /// Extra pixels added to each measured item width in UpdateListBox before comparing with
        /// LISTBOX_WIDTH.
        /// </summary>
        private const int SCROLLBAR_WIDTH_ADJUSTMENT = 22;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox txtSymbol;
        private System.Windows.Forms.Timer timerKeystroke;
        private System.Windows.Forms.ComboBox cboSymbol;

        public delegate void SymbolSelected(string symbol);

        public event SymbolSelected symbolSelected;

        /// <summary>
        /// Non-positive symbolLimit, keystrokePause or fontSize keep the field defaults, e.g.
        /// keystrokePause -1 leaves the 500 ms debounce. InitializeComponent creates both boxes
        /// with the combo box disabled and hidden, so only combo mode needs to swap visibility;
        /// only the active box gets focus handlers and the custom font.
        /// </summary>
        public SymbolLookup(bool comboBox = false, string apiURL = null, int symbolLimit = -1, int keystrokePause = -1, float fontSize = -1)
        {
            InitializeComponent();
            cboSymbol.AutoSize = false;
            txtSymbol.AutoSize = false;

            // An empty ContextMenu replaces each box's default right-click edit menu.
            cboSymbol.ContextMenu = new ContextMenu();
            txtSymbol.ContextMenu = new ContextMenu();
            
            _comboBox = comboBox;
            if (!String.IsNullOrEmpty(apiURL)) _apiURL = apiURL;
            if (symbolLimit > 0) _symbolLimit = symbolLimit;
            if (keystrokePause > 0) _keystrokePause = keystrokePause;

            if (_comboBox)
            {
                txtSymbol.Enabled = false;
                txtSymbol.Visible = false;
                cboSymbol.Enabled = true;
                cboSymbol.Visible = true;
                cboSymbol.GotFocus += cboSymbol_GotFocus;
                cboSymbol.LostFocus += cboSymbol_LostFocus;
                if (fontSize > 0)
                {
                    cboSymbol.Font = new System.Drawing.Font("Microsoft Sans Serif", fontSize, FontStyle.Regular);
                }
            }
            else
            {
                txtSymbol.GotFocus += txtSymbol_GotFocus;
                txtSymbol.LostFocus += txtSymbol_LostFocus;
                if (fontSize > 0)
                {
                    txtSymbol.Font = new System.Drawing.Font("Microsoft Sans Serif", fontSize, FontStyle.Regular);
                }
            }
            // Set after the argument overrides so the debounce uses the final value.
            timerKeystroke.Interval = _keystrokePause;

            _lstSymbolLookup = new ListBox();
            _lstSymbolLookup.Font = new System.Drawing.Font("Courier New", 10, FontStyle.Regular);
            // Owner drawing hands every row to autoCompleteListBox_DrawItem; with ItemHeight 16
            // the 149-pixel height shows nine full rows.
            _lstSymbolLookup.DrawMode = DrawMode.OwnerDrawFixed;
            _lstSymbolLookup.ItemHeight = 16;
            _lstSymbolLookup.Size = new System.Drawing.Size(LISTBOX_WIDTH, 149);
            _lstSymbolLookup.Click += lstSymbolLookup_Click;
            _lstSymbolLookup.KeyUp += lstSymbolLookup_KeyUp;
            _lstSymbolLookup.KeyPress += lstSymbolLookup_KeyPress;
            _lstSymbolLookup.DrawItem += new DrawItemEventHandler(autoCompleteListBox_DrawItem);

            _popup = new ToolStripDropDown();
            _popup.AutoSize = false;
            _popup.Margin = Padding.Empty;
            _popup.Padding = Padding.Empty;
            // Popup, container and host are all 15 pixels taller than the list to fit the
            // instruction label strip, which is why the list is placed at y 15.
            _popup.Size = new System.Drawing.Size(_lstSymbolLookup.Width, _lstSymbolLookup.Height + 15);
            _popup.Closed += popup_Closed;

            _containerControl = new UserControl();
            _containerControl.Size = new System.Drawing.Size(_lstSymbolLookup.Width, _lstSymbolLookup.Height + 15);
            _containerControl.Margin = Padding.Empty;
            _containerControl.BorderStyle = BorderStyle.None;

            _instructionsLabel = new Label();
            _instructionsLabel.Text = "Use Shift+Enter, Tab, or Click to Select.";
            _instructionsLabel.ForeColor = Color.Gray;
            _instructionsLabel.Location = new System.Drawing.Point(0, 0);
            _instructionsLabel.Margin = Padding.Empty;
            _instructionsLabel.AutoSize = true;
            _containerControl.Controls.Add(_instructionsLabel);

            _lstSymbolLookup.Location = new System.Drawing.Point(0, 15);

            _containerControl.Controls.Add(_lstSymbolLookup);

            _host = new ToolStripControlHost(_containerControl);
            _host.Margin = Padding.Empty;
            _host.AutoSize = false;
            _host.Size = new System.Drawing.Size(_lstSymbolLookup.Width, _lstSymbolLookup.Height + 15);
        
            _popup.Items.Add(_host);
        }

        /// <summary>
        /// Runs however the popup closes, including the user clicking elsewhere, so the shown flag
        /// and the global lookup flag are reset even when HideAutoComplete was not called.
        /// </summary>
        void popup_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _autoCompleteShown = false;
            GuiEnvironment.CurrentlyLookingUpSymbol = false;
        }

        /// <summary>
        /// Clears _running before stopping the timer and disposing the popup, so a request already
        /// in flight finds _running false and never touches the disposed popup; the control shows
        /// no lookups after this call.
        /// </summary>
        public void UnsubscribeEvents()
        {
            _running = false;
            timerKeystroke.Stop();
            _popup.Hide();

            _popup.Closed -= popup_Closed;
            _popup.Dispose();

            cboSymbol.GotFocus -= cboSymbol_GotFocus;
            cboSymbol.LostFocus -= cboSymbol_LostFocus;
            txtSymbol.GotFocus -= txtSymbol_GotFocus;
            txtSymbol.LostFocus -= txtSymbol_LostFocus;

            _lstSymbolLookup.Click -= lstSymbolLookup_Click;
            _lstSymbolLookup.KeyUp -= lstSymbolLookup_KeyUp;
            _lstSymbolLookup.KeyPress -= lstSymbolLookup_KeyPress;
            _lstSymbolLookup.DrawItem -= new DrawItemEventHandler(autoCompleteListBox_DrawItem);

        }

        /// <summary>
        /// Reads and writes the font of whichever box is active, leaving the hidden one unchanged.
        /// </summary>
        public System.Drawing.Font TextBoxFont
        {
            get
            {
                return _comboBox ? cboSymbol.Font : txtSymbol.Font;
            }
            set
            {
                if (_comboBox)
                {
                    cboSymbol.Font = value;
                }
                else
                {
                    txtSymbol.Font = value;
                }
            }
        }

        /// <summary>
        /// Acts on txtSymbol only, so it has no visible effect in combo mode.
        /// </summary>
        public HorizontalAlignment TextAlign
        {
            get
            {
                return txtSymbol.TextAlign;
            }
            set
            {
                txtSymbol.TextAlign = value;
            }
        }

        /// <summary>
        /// Controls whether the GuiEnvironment.CurrentlyLookingUpSymbol flag is set to lock the SymbolLinksManager while the lookup is shown.
        /// </summary>
        public bool SymbolLinking
        {
            get
            {
                return _symbolLinking;
            }
            set
            {
                _symbolLinking = value;
            }
        }

        /// <summary>
        /// Colors both boxes at once, so the call needs no mode check; invalid gives a non-white
        /// background.
        /// </summary>
        public void SetValidSymbol(bool valid)
        {
            if (valid)
            {
                cboSymbol.BackColor = System.Drawing.Color.White;
                txtSymbol.BackColor = System.Drawing.Color.White;
            }
            else
            {
                cboSymbol.BackColor = System.Drawing.Color.FromArgb(249, 167, 175);
                txtSymbol.BackColor = System.Drawing.Color.FromArgb(249, 167, 175);
            }
        }

        /// <summary>
        /// Sizes the control to the active box's preferred height for its current font.
        /// </summary>
        public void AutoSetHeight()
        {
            Height = _comboBox ? cboSymbol.PreferredHeight : txtSymbol.PreferredHeight;
        }

        public bool AutoCompleteShown { get { return _autoCompleteShown; } }

        /// <summary>
        /// In text box mode the caret goes to the end with nothing selected, so further typing
        /// appends rather than replaces.
        /// </summary>
        public void SetTextBoxFocus()
        {
            if (_comboBox) cboSymbol.Focus();
            else
            {
                txtSymbol.Focus();
                txtSymbol.SelectionStart = txtSymbol.Text.Length;
                txtSymbol.SelectionLength = 0;
            }
        }

        /// <summary>
        /// Builds a relative query on _apiURL, e.g. search "AB" with limit 10 gives
        /// "?q=AB&amp;limit=10"; null search sends an empty q. The continuation hands the finished
        /// response task to ShowSuggestedSymbols, and exceptions from the request are caught here.
        /// </summary>
        async Task GetSuggestedSymbols(string search)
        {
            try
            {
                string searchQuery = "?q=" + Uri.EscapeDataString(search ?? "") + "&limit=" + _symbolLimit.ToString();
                using (HttpClient client = new HttpClient())
                {
                    client.BaseAddress = new Uri(_apiURL);

                    await client.GetAsync(searchQuery, System.Net.Http.HttpCompletionOption.ResponseContentRead).ContinueWith(responseTask => ShowSuggestedSymbols(responseTask));
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Runs on a continuation thread; the _running and _showLookup checks drop a response that
        /// arrives after unsubscribe, a commit or the text being cleared.
        /// </summary>
        void ShowSuggestedSymbols(Task<HttpResponseMessage> response)
        {
            if (_running && response.IsCompleted && _showLookup)
            {
                string[] separaters = new[] { "\n" };
                response.Result.Content.ReadAsStringAsync().ContinueWith(result =>
                {
                    // Each non-empty line becomes one row, e.g. body "ABC&nbsp;Alpha\n\nXYZ\n"
                    // yields "ABC Alpha" and "XYZ".
                    string[] resultLines = result.Result.Replace("&nbsp;", " ").Split(separaters, StringSplitOptions.RemoveEmptyEntries);
                    List<string> results = resultLines.ToList<string>();
                    // The list box and popup are UI controls, so filling and showing them is
                    // posted back to the control's thread.
                    MiscHelper.BeginInvokeIfRequired(this,delegate()
                    {
                        UpdateListBox(results);
                        ShowAutoComplete();
                    });
                });
            }
        }

        /// <summary>
        /// Blocking form of the same query: waits on .Result for the response and body, and returns
        /// an empty list when the status is not a success.
        /// </summary>
        List<string> SuggestedSymbols(string search)
        {
            List<string> options = new List<string>();
            string searchQuery = "?q=" + Uri.EscapeDataString(search ?? "") + "&limit=" + _symbolLimit.ToString();
            string[] separaters = new[] { "\n" };
            using (HttpClient client = new HttpClient())
            {
                client.BaseAddress = new Uri(_apiURL);
                HttpResponseMessage response = client.GetAsync(searchQuery).Result;
                if (response.IsSuccessStatusCode)
                {
                    string[] resultLines = response.Content.ReadAsStringAsync().Result.Replace("&nbsp;", " ").Split(separaters, StringSplitOptions.RemoveEmptyEntries);
                    options = resultLines.ToList<string>();
                }
            }

            return options;
        }

        /// <summary>
        /// Fills the list and widens it to fit the widest row, never below LISTBOX_WIDTH. Each
        /// row's width is its measured text plus SCROLLBAR_WIDTH_ADJUSTMENT plus padding for the
        /// bold red matches DrawItem draws: length × count × 5, with count taken as 2 for a single
        /// one-character match. Search "AB" in "ABC ABD" (2 matches) adds 2×2×5 = 20; search "A"
        /// with one match adds 1×2×5 = 10.
        /// </summary>
        private void UpdateListBox(List<string> results)
        {
            int longestTextWidth = LISTBOX_WIDTH;

            _lstSymbolLookup.Items.Clear();
            foreach (string r in results)
            {
                _lstSymbolLookup.Items.Add(r);

                Size textSize = TextRenderer.MeasureText(r, _lstSymbolLookup.Font);

                string searchText = (_comboBox ? cboSymbol.Text : txtSymbol.Text).ToUpper();
                int matchCount = 0;
                int index = 0;
                if (searchText.Length > 0)
                {
                    // Advancing past each hit counts non-overlapping, case-insensitive matches,
                    // e.g. "AA" in "AAA" counts once.
                    while ((index = r.IndexOf(searchText, index, StringComparison.CurrentCultureIgnoreCase)) != -1)
                    {
                        index += searchText.Length;
                        matchCount++;
                    }
                }
                int boldTextPadding = searchText.Length * (searchText.Length == 1 && matchCount == 1 ? 2 : matchCount) * 5;
                longestTextWidth = Math.Max(longestTextWidth, textSize.Width + SCROLLBAR_WIDTH_ADJUSTMENT + boldTextPadding);
            }

            // longestTextWidth starts at LISTBOX_WIDTH, so the else branch only runs when no row
            // was wider; both branches keep all three widths equal.
            if (longestTextWidth > LISTBOX_WIDTH)
            {
                _lstSymbolLookup.Width = longestTextWidth;
                _popup.Width = longestTextWidth;
                _host.Width = longestTextWidth;
            }
            else
            {
                _lstSymbolLookup.Width = LISTBOX_WIDTH;
                _popup.Width = LISTBOX_WIDTH;
                _host.Width = LISTBOX_WIDTH;
            }
        }

        /// <summary>
        /// Sets the global lookup flag only when SymbolLinking is on, anchors the popup under the
        /// active box, then moves focus into the list and selects row 0 so Shift+Enter or Tab picks
        /// it at once. On an exception the global flag is cleared and _autoCompleteShown stays
        /// false.
        /// </summary>
        private void ShowAutoComplete()
        {
            if (_symbolLinking) GuiEnvironment.CurrentlyLookingUpSymbol = true;
            try
            {
                if (_comboBox) _popup.Show(cboSymbol, 0, cboSymbol.Height);
                else if (!txtSymbol.IsDisposed) _popup.Show(txtSymbol, -2, txtSymbol.Height - 2);
                _popup.Focus();
                _lstSymbolLookup.Focus();
                if (_lstSymbolLookup.Items.Count > 0)
                {
                    _lstSymbolLookup.SelectedIndex = 0;
                }
                _autoCompleteShown = true;
            }
            catch (Exception ex)
            {
                ex.ToString();
                GuiEnvironment.CurrentlyLookingUpSymbol = false;
            }
        }

        /// <summary>
        /// Clears _autoCompleteShown directly; setTextBoxFocus returns focus to the entry box with
        /// the caret placed by SetTextBoxFocus.
        /// </summary>
        public void HideAutoComplete(bool setTextBoxFocus)
        {
            _popup.Hide();
            _autoCompleteShown = false;

            if (setTextBoxFocus)
            {
                SetTextBoxFocus();
            }
        }

        /// <summary>
        /// Keeps only the text before the first space, e.g. "ABC Alpha Corp" becomes "ABC", and the
        /// whole string when it has no space. Unless showLookup is true, _dontUpdateLookup stops
        /// this write from starting a lookup and is cleared at the end. A new value is inserted at
        /// the top of the combo items, and symbolSelected is raised only when update is true.
        /// </summary>
        public void SetSymbol(string symbol, bool update = false, bool showLookup = false)
        {
            int firstSpaceIndex = symbol.IndexOf(' ');
            if (firstSpaceIndex < 0) firstSpaceIndex = symbol.Length;
            string symbolText = symbol.Substring(0, firstSpaceIndex);
            if (!showLookup) _dontUpdateLookup = true;
            if (_comboBox)
            {
                cboSymbol.Text = symbolText;
                if (!cboSymbol.Items.Contains(symbolText)) cboSymbol.Items.Insert(0,symbolText);
            }
            else
            {
                txtSymbol.Text = symbolText;
            }
            if (_autoCompleteShown) HideAutoComplete(true);
            if (update && symbolSelected != null)
            {
       	        symbolSelected(symbolText);
            }
            this._dontUpdateLookup = false;
        }

        public string GetSymbol()
        {
            return _comboBox ? cboSymbol.Text : txtSymbol.Text;
        }

        /// <summary>
        /// Enter or Tab commits the typed text: clearing _showLookup and stopping the timer stop a
        /// pending lookup from opening the popup later, the event gets the raw text, and selecting
        /// everything lets the next typing replace it.
        /// </summary>
        private void txtSymbol_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Tab)
            {
                _showLookup = false;
                timerKeystroke.Stop();
                if (symbolSelected != null)
                {
                    symbolSelected(((TextBox)sender).Text);
                }
                if (_autoCompleteShown) HideAutoComplete(false);
                
                txtSymbol.SelectionStart = 0;
                txtSymbol.SelectionLength = txtSymbol.Text.Length;

                // Focus is moved here because txtSymbol_PreviewKeyDown makes Tab an input key,
                // which stops the default focus change.
                if (e.KeyCode == Keys.Tab && Parent != null) Parent.SelectNextControl((Control)sender, true, true, true, true);
            }
        }

       /// <summary>
       /// Uppercases ASCII a–z by subtracting 0x20, e.g. 'a' (0x61) becomes 'A' (0x41); every other
       /// character passes unchanged.
       /// </summary>
       void txtSymbol_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar >= 'a' && e.KeyChar <= 'z')
            {
                e.KeyChar = (char)(e.KeyChar - 0x20);
            }
        }

       /// <summary>
       /// Debounce: each change restarts the timer, so a lookup fires only after _keystrokePause ms
       /// with no further change; empty text cancels any pending lookup and hides an open popup.
       /// </summary>
       void txtSymbol_TextChanged(object sender, EventArgs e)
       {

            if (this._dontUpdateLookup) return;  // don't test for autocomplete
          
            if (cboSymbol.BackColor != System.Drawing.Color.White) cboSymbol.BackColor = System.Drawing.Color.White;

            if (txtSymbol.Text.Length > 0)
            {
                timerKeystroke.Stop();
                _showLookup = true;
                timerKeystroke.Start();
            }
            else
            {
                if (_autoCompleteShown)
                {
                    _showLookup = false;
                    timerKeystroke.Stop();
                    HideAutoComplete(true);
                }
                else
                {
                    _showLookup = false;
                    timerKeystroke.Stop();
                }
            }
        }

        /// <summary>
        /// Selected row gets yellow, other even-index rows light gray, odd rows the default
        /// background. The item is split into alternating segments where normalText[i] comes just
        /// before matchingText[i]; normal text is drawn black and regular, matches bold and red,
        /// each advancing the rectangle by its measured width. Search "AB" in "XABYAB" gives normal
        /// [X, Y] and matches [AB, AB]; "ABX" gives normal ["", X] and matches [AB], the empty
        /// first segment keeping the pairs aligned.
        /// </summary>
        void autoCompleteListBox_DrawItem(object sender, DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0)
            {
                if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
                {
                    using (Brush backColor = new SolidBrush(Color.Yellow))
                    {
                        e.Graphics.FillRectangle(backColor, e.Bounds);
                    }
                }
                else if(e.Index % 2 == 0 && (e.State & DrawItemState.Selected) == 0)
                {
                    using (Brush backColor = new SolidBrush(Color.LightGray))
                    {
                        e.Graphics.FillRectangle(backColor, e.Bounds);
                    }
                }

                string r = ((ListBox)sender).Items[e.Index].ToString();

                string searchText = _comboBox ? cboSymbol.Text : txtSymbol.Text;
                List<string> normalText = new List<string>();
                List<string> matchingText = new List<string>();
                if (searchText.Length > 0)
                {
                    // Both sides are uppercased, so matching ignores case while the drawn segments
                    // keep the item's own casing.
                    int index = r.ToUpper().IndexOf(searchText.ToUpper());
                    int curOffset = 0;
                    while (index >= 0)
                    {
                        string rNormalText = r.Substring(curOffset, index - curOffset);
                        string rMatchingText = r.Substring(index, searchText.Length);

                        normalText.Add(rNormalText);
                        matchingText.Add(rMatchingText);

                        index += searchText.Length;
                        // A match ending at the item's end stops the scan, leaving no trailing
                        // normal segment.
                        if (index >= r.Length) break;
                        curOffset = index;
                        index = r.ToUpper().IndexOf(searchText.ToUpper(), index);
                    }
                    // Adds the text after the last match, or the whole item when nothing matched
                    // (curOffset 0, index -1).
                    if (curOffset < r.Length && index < 0)
                    {
                        normalText.Add(r.Substring(curOffset, r.Length - curOffset));
                    }
                }
                else
                {
                    normalText.Add(r);
                }

                Rectangle rectangle = e.Bounds;

                int matchingTextIndex = 0;
                foreach(string text in normalText)
                {
                    if (text.Length > 0)
                    {
                        string textToDraw = text;   
                        e.Graphics.DrawString(textToDraw, new System.Drawing.Font("Courier New", 10, FontStyle.Regular), new SolidBrush(Color.Black), rectangle, StringFormat.GenericDefault);

                        // MeasureTrailingSpaces makes spaces at a segment's end count toward its
                        // width, so the next segment starts after them instead of over them.
                        StringFormat readCharacterRange = new StringFormat(StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap);
                        readCharacterRange.SetMeasurableCharacterRanges(new CharacterRange[] { new CharacterRange(0, textToDraw.Length) });
                        Region[] areas = e.Graphics.MeasureCharacterRanges(textToDraw, new System.Drawing.Font("Courier New", 10, FontStyle.Regular), e.Bounds, readCharacterRange);
                        int textWidth = (int) areas[0].GetBounds(e.Graphics).Width;
                        rectangle.X += textWidth;
                        rectangle.Width -= textWidth;

                        // Stops once the row's width is used up.
                        if (rectangle.Width <= 0) break;
                        if (text != textToDraw) break;
                    }

                    if (matchingTextIndex < matchingText.Count &&  matchingText[matchingTextIndex].Length > 0)
                    {
                        string textToDraw = matchingText[matchingTextIndex];
                        e.Graphics.DrawString(textToDraw, new System.Drawing.Font("Courier New", 10, FontStyle.Bold), new SolidBrush(Color.Red), rectangle, StringFormat.GenericDefault);
                        StringFormat readCharacterRange = new StringFormat(StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap);
                        readCharacterRange.SetMeasurableCharacterRanges(new CharacterRange[] { new CharacterRange(0, textToDraw.Length)});
                        Region[] areas = e.Graphics.MeasureCharacterRanges(textToDraw, new System.Drawing.Font("Courier New", 10, FontStyle.Bold), e.Bounds, readCharacterRange);
                        int textWidth = (int) areas[0].GetBounds(e.Graphics).Width;
                        rectangle.X += textWidth;
                        rectangle.Width -= textWidth;

                        if (rectangle.Width <= 0) break;
                        if (matchingText[matchingTextIndex] != textToDraw) break;
                    }

                    matchingTextIndex++;
                }
            }
        }

        /// <summary>
        /// If the popup is open when the entry box regains focus, the list selection is cleared.
        /// </summary>
        void txtSymbol_GotFocus(object sender, EventArgs e)
        {
            if(_autoCompleteShown) {
                _lstSymbolLookup.ClearSelected();
            }
        }

        /// <summary>
        /// Losing focus cancels a pending debounce, so no lookup fires for a box the user has left.
        /// </summary>
        void txtSymbol_LostFocus(object sender, EventArgs e)
        {
            timerKeystroke.Stop();
        }

        void cboSymbol_GotFocus(object sender, EventArgs e)
        {
            if(_autoCompleteShown) {
                _lstSymbolLookup.ClearSelected();
            }
        }

        void cboSymbol_LostFocus(object sender, EventArgs e)
        {
            timerKeystroke.Stop();
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is Shift+Enter, or Tab alone. Either picks the
        /// selected row through SetSymbol with update true, which raises symbolSelected; plain
        /// Enter closes the popup and resends Enter to the entry box so its KeyDown commits the
        /// typed text.
        /// </summary>
        void lstSymbolLookup_KeyUp(object sender, KeyEventArgs e)
        {
            if(e.KeyCode == Keys.Enter && e.Shift || e.KeyCode == Keys.Tab)
            {
                if (_autoCompleteShown)
                {
                    if(_lstSymbolLookup.SelectedItem != null) SetSymbol(_lstSymbolLookup.SelectedItem.ToString(), true, false);
                    HideAutoComplete(true);
                }
            }
            else if (e.KeyCode == Keys.Enter && _autoCompleteShown)
            {
                HideAutoComplete(true);
                // Sent after HideAutoComplete(true) has refocused the entry box, so the Enter
                // lands there.
                SendKeys.Send("{ENTER}");
            }
        }

        /// <summary>
        /// Keys typed while the list has focus are passed on to the active box: letters, digits and
        /// spaces are appended uppercased and backspace (char 8) drops the last character, each
        /// change firing TextChanged and restarting the debounce. Marking every key handled keeps
        /// the list box from acting on it.
        /// </summary>
        void lstSymbolLookup_KeyPress(object sender, KeyPressEventArgs e)
        {
            if(Char.IsLetterOrDigit(e.KeyChar) || e.KeyChar == ' ') {
                if (_comboBox) {
                    cboSymbol.Text += Char.ToUpper(e.KeyChar).ToString();
                } else {
                    txtSymbol.Text += Char.ToUpper(e.KeyChar).ToString();
                }
            } else if(e.KeyChar == (char)8) { // backspace
                if (_comboBox) {
                    if(cboSymbol.Text.Length > 0) {
                        cboSymbol.Text = cboSymbol.Text.Substring(0, cboSymbol.Text.Length-1);
                    }
                } else {
                    if (txtSymbol.Text.Length > 0)
                    {
                        txtSymbol.Text = txtSymbol.Text.Substring(0, txtSymbol.Text.Length - 1);
                    }
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Clicking a row commits it like Shift+Enter; a click with no selection just closes the
        /// popup.
        /// </summary>
        void lstSymbolLookup_Click(object sender, EventArgs e)
        {
            if(_lstSymbolLookup.SelectedItem != null) SetSymbol(_lstSymbolLookup.SelectedItem.ToString(), true, false);
            HideAutoComplete(true);
        }

        /// <summary>
        /// Stopped first so each debounce period sends at most one request, using the text as it is
        /// at the tick.
        /// </summary>
        void timerKeystroke_Tick(object sender, EventArgs e)
        {
            timerKeystroke.Stop();

            if (_running && _showLookup)
            {
                GetSuggestedSymbols(_comboBox?cboSymbol.Text:txtSymbol.Text);
            }
        }

        /// <summary>
        /// Like txtSymbol_KeyDown but for Enter only; Tab is not handled in combo mode.
        /// </summary>
        void cboSymbol_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                _showLookup = false;
                timerKeystroke.Stop();
                if (symbolSelected != null)
                {
                    symbolSelected(((ComboBox)sender).Text);
                }
                if (_autoCompleteShown) HideAutoComplete(false);

                cboSymbol.SelectionStart = 0;
                cboSymbol.SelectionLength = cboSymbol.Text.Length;
            }
        }

        /// <summary>
        /// Uppercases a–z as in the text box; the Enter character is marked handled so the combo
        /// box does not act on it after cboSymbol_KeyDown has committed.
        /// </summary>
        void cboSymbol_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar >= 'a' && e.KeyChar <= 'z')
            {
                e.KeyChar = (char)(e.KeyChar - 0x20);
            }
            else if (e.KeyChar == (char)Keys.Enter)
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Unlike the text box handler, a suppression caused by a drop-down selection is cleared by
        /// the first text change it blocks; one set by SetSymbol (no _selectionChanged) is left for
        /// SetSymbol to clear.
        /// </summary>
        void cboSymbol_TextChanged(object sender, EventArgs e)
        {
            if (_dontUpdateLookup)
            {
                if (_selectionChanged)
                {
                    _dontUpdateLookup = _selectionChanged = false;
                }
                return; // changed as result of selection, don't autocomplete
            }

            if (cboSymbol.BackColor != System.Drawing.Color.White) cboSymbol.BackColor = System.Drawing.Color.White;

            if (cboSymbol.Text.Length > 0)
            {
                timerKeystroke.Stop();
                _showLookup = true;
                timerKeystroke.Start();
            }
            else
            {
                if (_autoCompleteShown)
                {
                    _showLookup = false;
                    timerKeystroke.Stop();
                    HideAutoComplete(true);
                }
                else
                {
                    _showLookup = false;
                    timerKeystroke.Stop();
                }
            }
        }

        /// <summary>
        /// Picking from the combo's own drop-down list sets both flags so the resulting text change
        /// does not start a lookup.
        /// </summary>
        void cboSymbol_SelectionChangeCommitted(object sender, EventArgs e)
        {
            _dontUpdateLookup = true;
            _selectionChanged = true;
        }

        void cboSymbol_SelectedIndexChanged(object sender, EventArgs e)
        {
            
        }

        private void SymbolLookup_Resize(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Marking Tab as an input key sends it to txtSymbol_KeyDown instead of letting the form
        /// move focus first.
        /// </summary>
        private void txtSymbol_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyData == Keys.Tab)
            {
                e.IsInputKey = true;
            }
        }

        /// <summary>
        /// Stops the SurfManager instance only if one exists and is running.
        /// </summary>
        void PauseSurfing()
        {
            SurfManager man = SurfManager.Instance();
            if (man != null)
            {
                if (man.IsRunning)
                {
                    man.Stop(true);
                }
            }
        }

        /// <summary>
        /// Restarts the SurfManager instance only if one exists and reports Paused.
        /// </summary>
        void UnPauseSurfing()
        {
            SurfManager man = SurfManager.Instance();
            if (man != null)
            {
                if (man.Paused)
                {
                    man.Start(false);
                }
            }
        }

        /// <summary>
        /// components owns timerKeystroke, which was created with it as its container, so disposing
        /// it releases the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both boxes are docked to fill the same area, one on top of the other; the combo box
        /// starts disabled and hidden, and the key, text and timer handlers that the constructor
        /// does not wire up are attached here.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.txtSymbol = new System.Windows.Forms.TextBox();
            this.timerKeystroke = new System.Windows.Forms.Timer(this.components);
            this.cboSymbol = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // txtSymbol
            // 
            this.txtSymbol.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtSymbol.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtSymbol.Location = new System.Drawing.Point(0, 0);
            this.txtSymbol.Margin = new System.Windows.Forms.Padding(0);
            this.txtSymbol.Name = "txtSymbol";
            this.txtSymbol.Size = new System.Drawing.Size(129, 23);
            this.txtSymbol.TabIndex = 0;
            this.txtSymbol.TextChanged += new System.EventHandler(this.txtSymbol_TextChanged);
            this.txtSymbol.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtSymbol_KeyDown);
            this.txtSymbol.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtSymbol_KeyPress);
            this.txtSymbol.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.txtSymbol_PreviewKeyDown);
            // 
            // timerKeystroke
            // 
            this.timerKeystroke.Tick += new System.EventHandler(this.timerKeystroke_Tick);
            // 
            // cboSymbol
            // 
            this.cboSymbol.Dock = System.Windows.Forms.DockStyle.Fill;
            this.cboSymbol.Enabled = false;
            this.cboSymbol.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cboSymbol.FormattingEnabled = true;
            this.cboSymbol.Location = new System.Drawing.Point(0, 0);
            this.cboSymbol.Margin = new System.Windows.Forms.Padding(0);
            this.cboSymbol.Name = "cboSymbol";
            this.cboSymbol.Size = new System.Drawing.Size(129, 24);
            this.cboSymbol.TabIndex = 2;
            this.cboSymbol.Visible = false;
            this.cboSymbol.SelectedIndexChanged += new System.EventHandler(this.cboSymbol_SelectedIndexChanged);
            this.cboSymbol.SelectionChangeCommitted += new System.EventHandler(this.cboSymbol_SelectionChangeCommitted);
            this.cboSymbol.TextChanged += new System.EventHandler(this.cboSymbol_TextChanged);
            this.cboSymbol.KeyDown += new System.Windows.Forms.KeyEventHandler(this.cboSymbol_KeyDown);
            this.cboSymbol.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.cboSymbol_KeyPress);
            // 
            // SymbolLookup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.cboSymbol);
            this.Controls.Add(this.txtSymbol);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "SymbolLookup";
            this.Size = new System.Drawing.Size(129, 24);
            this.Resize += new System.EventHandler(this.SymbolLookup_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
