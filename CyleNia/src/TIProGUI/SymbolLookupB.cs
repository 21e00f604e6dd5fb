/*
 * A symbol-search user control that waits for a pause in typing, queries a web endpoint for
 * matching symbols and shows them in an owner-drawn popup list. Each keystroke-timer tick calls
 * GetSuggestedSymbols, which sends the request. ShowSuggestedSymbols parses the JSON into
 * SymbolLookupData on a background continuation and marshals back to the control's thread, where
 * UpdateListBox sizes the list and raises symbolTextValidated and ShowAutoComplete opens the
 * popup. The text input comes from virtual hooks such as ShowPopup, SetControlSymbol, GetSymbol
 * and SetTextBoxFocus, which are empty here; _showLookup, which this class only reads, must be
 * true for any search to run. Choosing a row by click, Shift+Enter or Tab writes the symbol back
 * through SetSymbol and raises symbolSelected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.Surfer;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net;
using System.Linq;

namespace CyleNia.TIProGUI
{
    #region Symbol Lookup Base Class
    /// <summary>
    /// Owns the popup, list, timer and HTTP lookup; on its own it is a plain white 129x24 control
    /// with no input.
    /// </summary>
    public class SymbolLookupB : UserControl
    {
        /// <summary>
        /// Index of the list row under the mouse, or -1 for none; compared with e.Index while
        /// drawing to choose the blue hover fill.
        /// </summary>
        private int _hoveredItemIndex = -1;
        /// <summary>
        /// Pixel X at which every row's description starts, computed by UpdateListBox from the
        /// widest symbol so descriptions line up in one column.
        /// </summary>
        private int _descriptionStartPosition = -1;
        /// <summary>
        /// Base address of the lookup endpoint; the query string built in GetSuggestedSymbols is
        /// resolved against it.
        /// </summary>
        private string _apiURL = "https://www.symbols.example/ajax/symbol.php";
        protected int _symbolLimit = 10;
        private int _keystrokePause = 500;

        #region Variables && Delegates
        /// <summary>
        /// Write-only; null or empty values are ignored so the previous address stays in place.
        /// </summary>
        public string ApiUrl
        {
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _apiURL = value;
                }
            }
        }

        /// <summary>
        /// Write-only; zero or negative limits are ignored.
        /// </summary>
        public int SymbolLimit
        {
            set
            {
                if (value > 0)
                {
                    _symbolLimit = value;
                }
            }
        }

        /// <summary>
        /// Non-positive values are ignored and leave the timer untouched.
        /// </summary>
        public int KeyStrokePause
        {
            set
            {
                if (value > 0)
                {
                    timerKeystroke.Stop();
                    _keystrokePause = value;
                    timerKeystroke.Interval = _keystrokePause;
                    // The timer is started even if no search was pending, so a tick follows after
                    // the new interval; the tick only queries when _running and _showLookup are
                    // both true.
                    timerKeystroke.Start();
                }
            }
        }

        /// <summary>
        /// Raised with only the first word of a chosen entry, and only when SetSymbol is called
        /// with update set.
        /// </summary>
        public delegate void SymbolSelected(string symbol);
        public event SymbolSelected symbolSelected;

        /// <summary>
        /// Raised after every list refresh: true only when the search text is not blank and at
        /// least one result is flagged as an exact match.
        /// </summary>
        public delegate void SymbolTextValidated(bool isMatch);
        public event SymbolTextValidated symbolTextValidated;

        /// <summary>
        /// Cleared by UnsubscribeEvents; the timer tick and the response handler both check it, so
        /// results that arrive after teardown are not shown.
        /// </summary>
        protected bool _running = true; // indicates if the thread(s) should run
        protected ListBox _lstSymbolLookup;
        protected ToolStripDropDown _popup;
        protected ToolStripControlHost _host;
        /// <summary>
        /// Holds the instructions label at the top and the list 15 pixels below it; _host wraps
        /// this container into the drop-down.
        /// </summary>
        protected UserControl _containerControl;
        protected Label _instructionsLabel;
        /// <summary>
        /// True while the popup is open; set by ShowAutoComplete, cleared by HideAutoComplete and
        /// popup_Closed.
        /// </summary>
        protected bool _autoCompleteShown;
        /// <summary>
        /// When showLookup is false, SetSymbol holds this true across its SetControlSymbol call and
        /// the steps after it, and resets it before returning.
        /// </summary>
        protected bool _dontUpdateLookup;
        protected bool _selectionChanged;
        /// <summary>
        /// Gate for both the timer tick and the response handler: when false no request is sent and
        /// a late response is dropped.
        /// </summary>
        protected bool _showLookup;
        private const int LISTBOX_WIDTH = 300;
        /// <summary>
        /// Added to the measured text width so the vertical scrollbar does not cover the end of the
        /// longest row.
        /// </summary>
        private const int SCROLLBAR_WIDTH_ADJUSTMENT = 22;
        private const int LISTBOXFONTSIZE = 10;
        private const string LISTBOXFONTNAME = "Arial";
        /// <summary>
        /// Only measured, never drawn: appended to the longest text to leave a gap between the
        /// symbol and description columns.
        /// </summary>
        private const string LISTBOX_SYMBOL_DESCRIPTION_SPACING = "HHHHH";
        private bool _hoverItem;
        /// <summary>
        /// When true, opening the popup also sets the shared
        /// GuiEnvironment.CurrentlyLookingUpSymbol flag.
        /// </summary>
        protected bool _symbolLinking = false;

        #endregion

        #region Initializations
        // Constructor method
        public SymbolLookupB()
        {
            // Must run first because it creates timerKeystroke, which the next line configures.
            InitializeComponent();

            timerKeystroke.Interval = _keystrokePause;

            _lstSymbolLookup = new ListBox();
            _lstSymbolLookup.Font = new System.Drawing.Font(LISTBOXFONTNAME, LISTBOXFONTSIZE, FontStyle.Regular);
            // OwnerDrawFixed routes every row through autoCompleteListBox_DrawItem at the fixed
            // 35-pixel height, leaving room for text drawn 10 pixels down.
            _lstSymbolLookup.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            _lstSymbolLookup.ItemHeight = 35;
            // Starts as a 300x300 square; UpdateListBox may widen it but never changes its height.
            _lstSymbolLookup.Size = new System.Drawing.Size(LISTBOX_WIDTH, LISTBOX_WIDTH);
            _lstSymbolLookup.Cursor = Cursors.Hand;
            _lstSymbolLookup.Click += lstSymbolLookup_Click;
            _lstSymbolLookup.KeyUp += lstSymbolLookup_KeyUp;
            _lstSymbolLookup.KeyPress += lstSymbolLookup_KeyPress;
            _lstSymbolLookup.DrawItem += autoCompleteListBox_DrawItem;
            _lstSymbolLookup.MouseMove += listBoxMouseHover;
            _lstSymbolLookup.MouseLeave += listBoxMouseLeave;

            // AutoSize off with empty margin and padding lets the drop-down be sized exactly to
            // the hosted content, which is 15 pixels taller than the list to fit the label.
            _popup = new ToolStripDropDown();
            _popup.AutoSize = false;
            _popup.Margin = Padding.Empty;
            _popup.Padding = Padding.Empty;
            _popup.Size = new Size(_lstSymbolLookup.Width, _lstSymbolLookup.Height + 15); //accounting for label 
            // Any close, including a click outside the popup, clears the shown flag and the shared
            // lookup flag.
            _popup.Closed += popup_Closed;

            _containerControl = new UserControl();
            _containerControl.Size = new System.Drawing.Size(_lstSymbolLookup.Width, _lstSymbolLookup.Height + 15); //accounting for label 
            _containerControl.Margin = Padding.Empty;
            _containerControl.BorderStyle = BorderStyle.None;

            _instructionsLabel = new Label();
            _instructionsLabel.Text = "Use Shift+Enter, Tab, or Click to Select.";
            _instructionsLabel.ForeColor = Color.Gray;
            _instructionsLabel.Location = new Point(0, 0);
            _instructionsLabel.Margin = Padding.Empty;
            _instructionsLabel.AutoSize = true;
            _containerControl.Controls.Add(_instructionsLabel);

            // Placed at y=15 so it sits under the instructions label.
            _lstSymbolLookup.Location = new Point(0, 15);
            _containerControl.Controls.Add(_lstSymbolLookup);

            _host = new ToolStripControlHost(_containerControl);
            _host.Margin = Padding.Empty;
            _host.AutoSize = false;
            _host.Size = new Size(_lstSymbolLookup.Width, _lstSymbolLookup.Height + 15); //accounting for label 
            _popup.Items.Add(_host);
        }

        private void popup_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            _autoCompleteShown = false;
            GuiEnvironment.CurrentlyLookingUpSymbol = false;
        }

        // Unsubscribes events to avoid crashes when control disposal
        public virtual void UnsubscribeEvents()
        {
            // Cleared first so a response continuation or timer tick already in flight sees it and
            // shows nothing.
            _running = false;
            timerKeystroke.Stop();
            _popup.Hide();
            _popup.Closed -= popup_Closed;
            // _popup is disposed here and never recreated, so the popup cannot be shown after this
            // call.
            _popup.Dispose();
            _lstSymbolLookup.Click -= lstSymbolLookup_Click;
            _lstSymbolLookup.KeyUp -= lstSymbolLookup_KeyUp;
            _lstSymbolLookup.KeyPress -= lstSymbolLookup_KeyPress;
            _lstSymbolLookup.DrawItem -= autoCompleteListBox_DrawItem;
        }
        #endregion

        public Font TextBoxFont { get; set; }
        public int TextBoxHeight { get; }
        public int TextBoxWidth { get; }
        public bool SymbolLinking
        {
            get { return _symbolLinking; }
            set { _symbolLinking = value; }
        }

        #region Abstract methods (must be defined or return as normal in derived classes)
        public virtual void SetValidSymbol(bool valid) { }
        /// <summary>
        /// The base default collapses the control to one pixel high.
        /// </summary>
        public virtual void AutoSetHeight() => Height = 1;
        public bool AutoCompleteShown { get { return _autoCompleteShown; } }


        //these are here to allow a transition period -- for use while both derived classes exist at the same time
        public virtual void SetTextBoxFocus() { }
        #endregion

        /// <summary>
        /// Builds the query from the URL-encoded search text, the JSON format and the limit, then
        /// sends it with a new HttpClient. For search "AB" and limit 10 the query is
        /// "?q=AB&amp;format=json&amp;limit=10". The timer tick starts this without awaiting it, so
        /// it does not block the UI thread. An exception from building or sending the request, or
        /// from the continuation, is caught here and the popup is not opened.
        /// </summary>
        private async Task GetSuggestedSymbols(string search)
        {

            try
            {
                var symParam = $"?q={WebUtility.UrlEncode(search)}&format=json&limit={_symbolLimit}";

                using (HttpClient client = new HttpClient())
                {
                    client.BaseAddress = new Uri(_apiURL);
                    // ContinueWith runs ShowSuggestedSymbols however the request ended; awaiting
                    // it disposes the client only after that method has started reading the
                    // already buffered body (ResponseContentRead).
                    await client.GetAsync(symParam, HttpCompletionOption.ResponseContentRead).ContinueWith(responseTask => ShowSuggestedSymbols(responseTask, search));
                }
            }
            catch (Exception e)
            {
                e.ToString();
            }
        }


        /// <summary>
        /// Runs on a thread-pool continuation, not the UI thread. It reads the body, deserializes a
        /// JSON array of SymbolLookupData and posts the list update and popup opening to the
        /// control's thread. Nothing is shown if teardown happened or _showLookup went false in the
        /// meantime.
        /// </summary>
        private void ShowSuggestedSymbols(Task<HttpResponseMessage> response, string search)
        {
            if (_running && response.IsCompleted && _showLookup)
            {
                response.Result.Content.ReadAsStringAsync().ContinueWith(
                                            result =>
                                            {
                                                string mystr = result.Result;

                                                // Field names map through the JsonPropertyName
                                                // attributes on SymbolLookupData.
                                                var symbolsLookupList = System.Text.Json.JsonSerializer.Deserialize<List<SymbolLookupData>>(mystr);

                                                // List and popup changes must happen on the
                                                // control's own thread, so both steps are posted
                                                // there together in this order.
                                                MiscHelper.BeginInvokeIfRequired(this, delegate ()
                                                {
                                                    UpdateListBox(symbolsLookupList, search);
                                                    ShowAutoComplete();
                                                });

                                            });
            }
        }

        /// <summary>
        /// Synchronous variant that blocks the calling thread until the response and body arrive.
        /// It returns the body split on newlines, with "&amp;nbsp;" replaced by spaces and empty
        /// lines dropped, so "A\n\nB" yields ["A", "B"]. The search text is not encoded here, and a
        /// non-success status returns an empty list.
        /// </summary>
        private List<string> SuggestedSymbols(string search)
        {
            List<string> results = new List<string>();

            string symParam = "?q=" + search + "&limit=" + _symbolLimit.ToString();

            string delimStr = "\n";
            char[] delimiter = delimStr.ToCharArray();

            using (HttpClient client = new HttpClient())
            {
                client.BaseAddress = new Uri(_apiURL);

                HttpResponseMessage response = client.GetAsync(symParam).Result;

                if (response.IsSuccessStatusCode)
                {
                    results = response.Content.ReadAsStringAsync().Result.Replace("&nbsp;", " ").Split(delimiter, StringSplitOptions.RemoveEmptyEntries).ToList();
                }
            }

            return results;
        }

        /// <summary>
        /// Replaces the list items and sizes the list and popup to the longest row. The width is
        /// the measured longest row plus spacer, plus the scrollbar allowance, plus an extra
        /// allowance of 5 pixels per search character per occurrence in that row, and never below
        /// 300. It ends by raising symbolTextValidated.
        /// </summary>
        protected void UpdateListBox(List<SymbolLookupData> results, string searchStr = "")
        {
            int maxWidth = LISTBOX_WIDTH;

            _lstSymbolLookup.Items.Clear();
            string longestString = "";
            string longestStringSymbol = "";
            foreach (var result in results)
            {
                _lstSymbolLookup.Items.Add(result);
                if (result.ToString().Length > longestString.Length)
                    longestString = result.ToString();

                if (result.Symbol.Length > longestStringSymbol.Length)
                {
                    longestStringSymbol = result.Symbol;
                }
            }

            // remove Formatting
            int foundNumPreEdit = 0;
            // Counts non-overlapping case-insensitive hits of the search text in the longest row;
            // the length check stops an empty search, which IndexOf would match at the same
            // position forever. For row "AAA" and search "AA" the scan resumes at index 2 and
            // finds one hit.
            int currIndex = 0;
            while (searchStr.Length > 0 && (currIndex = longestString.IndexOf(searchStr, currIndex, StringComparison.CurrentCultureIgnoreCase)) != -1)
            {
                currIndex = currIndex + searchStr.Length;
                foundNumPreEdit = foundNumPreEdit + 1;
            }
            // Search "AB" found twice gives 2*2*5 = 20 extra pixels; a single character found once
            // counts as two hits, giving 1*2*5 = 10; no hits gives 0.
            int format = searchStr.Length * ((searchStr.Length == 1 && foundNumPreEdit == 1) ? 2 : foundNumPreEdit) * 5;
            Size sizeSmall = TextRenderer.MeasureText((longestString + LISTBOX_SYMBOL_DESCRIPTION_SPACING).ToString(), new Font(LISTBOXFONTNAME, LISTBOXFONTSIZE, FontStyle.Regular));
            maxWidth = Math.Max(maxWidth, sizeSmall.Width + SCROLLBAR_WIDTH_ADJUSTMENT + format);

            Size symbolBeginOfDescription = TextRenderer.MeasureText((longestStringSymbol + LISTBOX_SYMBOL_DESCRIPTION_SPACING).ToString(), new Font(LISTBOXFONTNAME, LISTBOXFONTSIZE, FontStyle.Regular));
            // Every row's description starts after the widest symbol plus spacer, shifted by the
            // same allowance as the width.
            _descriptionStartPosition = symbolBeginOfDescription.Width + format;

            // Shrinks back to 300 when the results fit, so the popup does not keep the width of an
            // earlier, longer result set.
            if (maxWidth > LISTBOX_WIDTH)
            {
                _lstSymbolLookup.Width = maxWidth;
                _popup.Width = maxWidth;
                _host.Width = maxWidth;
            }
            else
            {
                // Reset the width to its initial value
                _lstSymbolLookup.Width = LISTBOX_WIDTH;
                _popup.Width = LISTBOX_WIDTH;
                _host.Width = LISTBOX_WIDTH;
            }

            // A blank search gives false even if a result is flagged as an exact match.
            CallSymbolTextValidatedEvent(!string.IsNullOrWhiteSpace(searchStr) && results.Any(symbolLookup => symbolLookup.ExactMatch));
        }

        /// <summary>
        /// Opens the popup through the ShowPopup hook, moves focus into the list and selects the
        /// first row so Tab or Shift+Enter can commit it at once. If anything here throws, the
        /// shared lookup flag is cleared again.
        /// </summary>
        private void ShowAutoComplete()
        {
            if (_symbolLinking)
                GuiEnvironment.CurrentlyLookingUpSymbol = true;
            try
            {
                _autoCompleteShown = true;
                ShowPopup();
                _popup.Focus();
                _lstSymbolLookup.Focus();
                if (_lstSymbolLookup.Items.Count > 0)
                {
                    _lstSymbolLookup.SelectedIndex = 0;
                }

            }
            catch (Exception e)
            {
                e.ToString();
                GuiEnvironment.CurrentlyLookingUpSymbol = false;
            }
        }

        /// <summary>
        /// Empty in this class, so the popup only appears if an override positions and shows
        /// _popup.
        /// </summary>
        protected virtual void ShowPopup()
        {
        }

        protected void CallSymbolSelectedEvent(string text)
        {
            // Call event with button text as symbol
            if (symbolSelected != null)
                symbolSelected(text);
        }

        protected void CallSymbolTextValidatedEvent(bool isMatch)
        {
            if (symbolTextValidated != null)
                symbolTextValidated(isMatch);
        }

        /// <summary>
        /// Hides but does not dispose the popup, so it can be shown again by ShowAutoComplete.
        /// </summary>
        public void HideAutoComplete(bool setTextBoxFocus)
        {
            // Only avoid setting focus if requested
            _popup.Hide();
            _autoCompleteShown = false;

            if (setTextBoxFocus)
                SetTextBoxFocus();
        }

        /// <summary>
        /// Keeps only the text before the first space, so a row string like "AB" padded and
        /// followed by a company name becomes "AB". With update true, symbolSelected fires with
        /// that word; an open popup is closed and focus returns to the text box.
        /// </summary>
        public virtual void SetSymbol(string symbol, bool update = false, bool showLookup = false)
        {
            int i = symbol.IndexOf(' ');
            if (i < 0)
                i = symbol.Length;
            string newSymbol = symbol.Substring(0, i);
            if (showLookup == false)
                _dontUpdateLookup = true;
            SetControlSymbol(newSymbol);
            if (_autoCompleteShown)
            {
                HideAutoComplete(true);
            }
            if (update && symbolSelected != null)
                symbolSelected(newSymbol);
            _dontUpdateLookup = false;
        }

        protected virtual void SetControlSymbol(string newSymbol) { }

        /// <summary>
        /// The base returns an empty string.
        /// </summary>
        public virtual string GetSymbol()
        {
            return "";
        }

        /// <summary>
        /// Handles MouseMove despite its name, using the current cursor position. Only the old and
        /// new row rectangles are invalidated, so at most two rows repaint per move.
        /// </summary>
        private void listBoxMouseHover(object sender, MouseEventArgs e)
        {
            Point pos = _lstSymbolLookup.PointToClient(Cursor.Position);
            int index = _lstSymbolLookup.IndexFromPoint(pos);
            if (index >= 0 && index < _lstSymbolLookup.Items.Count && index != _hoveredItemIndex)
            {
                int oldIndex = _hoveredItemIndex;
                _hoveredItemIndex = index;
                _hoverItem = true;
                if (oldIndex > -1)
                    _lstSymbolLookup.Invalidate(_lstSymbolLookup.GetItemRectangle(oldIndex)); // redraws previous item by removing highlight
                _lstSymbolLookup.Invalidate(_lstSymbolLookup.GetItemRectangle(index)); // redraws item that mouse is hovering over by highlighting it
            }
            else if (index < 0 || index >= _lstSymbolLookup.Items.Count)
            {
                _hoveredItemIndex = -1;
            }
        }

        /// <summary>
        /// Clears hover and repaints the last hovered row so its blue fill is removed.
        /// </summary>
        private void listBoxMouseLeave(object sender, EventArgs e)
        {
            _hoverItem = false;
            if (_hoveredItemIndex > -1 && _hoveredItemIndex < _lstSymbolLookup.Items.Count)
            {
                _lstSymbolLookup.Invalidate(_lstSymbolLookup.GetItemRectangle(_hoveredItemIndex));
            }
            _hoveredItemIndex = -1;
        }

        /// <summary>
        /// Splits sourceText into runs around case-insensitive matches: normalParts[i] is the text
        /// before boldParts[i], and a trailing normal run is added when text remains after the last
        /// match. "XABY" with "AB" gives normal ["X", "Y"] and bold ["AB"]; an empty search gives
        /// the whole text as one normal run. The lists are cleared first, so callers can reuse the
        /// same pair.
        /// </summary>
        private void GetNormalAndBoldParts(string sourceText, string textSearch, ref List<string> normalParts, ref List<string> boldParts)
        {
            normalParts.Clear();
            boldParts.Clear();

            if (textSearch.Length > 0)
            {
                int nFindPos = sourceText.ToUpper().IndexOf(textSearch.ToUpper());
                int stringPos = 0;
                string normalText;
                string boldText;

                while (nFindPos >= 0)
                {
                    normalText = sourceText.Substring(stringPos, nFindPos - stringPos);
                    boldText = sourceText.Substring(nFindPos, textSearch.Length);
                    normalParts.Add(normalText);
                    boldParts.Add(boldText);
                    nFindPos = nFindPos + textSearch.Length;

                    if (nFindPos >= sourceText.Length)
                        break;

                    stringPos = nFindPos;

                    nFindPos = sourceText.ToUpper().IndexOf(textSearch.ToUpper(), nFindPos);
                }

                if (stringPos < sourceText.Length && nFindPos < 0)
                    normalParts.Add(sourceText.Substring(stringPos, sourceText.Length - stringPos));
            }
            else
            {
                normalParts.Add(sourceText);
            }
        }

        /// <summary>
        /// Draws each normal run in black and then the matched run of the same index in red, in the
        /// same regular font. After each run rect.X advances and rect.Width shrinks by the measured
        /// width, and drawing stops once no width is left. Because iteration follows normalParts, a
        /// matched run is drawn only when a normal run of the same index exists, which
        /// GetNormalAndBoldParts ensures.
        /// </summary>
        private void drawNormalAndBoldParts(ref Rectangle rect, Rectangle bounds, Graphics graphics, List<string> normalParts, List<string> boldParts)
        {
            int nIndex = 0;
            foreach (string sPart in normalParts)
            {
                if (sPart.Length > 0)
                {
                    string sPartTemp = sPart;
                    graphics.DrawString(sPartTemp, new Font(LISTBOXFONTNAME, LISTBOXFONTSIZE, FontStyle.Regular), new SolidBrush(System.Drawing.Color.Black), rect);

                    // MeasureTrailingSpaces makes runs that end in spaces advance by their full
                    // width; NoWrap measures the run on one line.
                    StringFormat stringFormat = new StringFormat(StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap);
                    stringFormat.SetMeasurableCharacterRanges(new CharacterRange[] { new CharacterRange(0, sPartTemp.Length) });
                    int width = (int)graphics.MeasureCharacterRanges(sPartTemp, new Font(LISTBOXFONTNAME, LISTBOXFONTSIZE, FontStyle.Regular), bounds, stringFormat)[0].GetBounds(graphics).Width;

                    rect.X += width;
                    rect.Width -= width;

                    if (rect.Width <= 0)
                        break;

                    if (sPart != sPartTemp)
                        break;
                }

                if (nIndex < boldParts.Count && boldParts[nIndex].Length > 0)
                {
                    string sMatcPart = boldParts[nIndex];
                    Rectangle BoldRect = new Rectangle(new Point(rect.X, rect.Y), rect.Size);
                    graphics.DrawString(sMatcPart, new Font(LISTBOXFONTNAME, LISTBOXFONTSIZE, FontStyle.Regular), new SolidBrush(System.Drawing.Color.Red), BoldRect);

                    StringFormat stringFormat = new StringFormat(StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap);
                    stringFormat.SetMeasurableCharacterRanges(new CharacterRange[] { new CharacterRange(0, sMatcPart.Length) });
                    int width = (int)graphics.MeasureCharacterRanges(sMatcPart, new Font(LISTBOXFONTNAME, LISTBOXFONTSIZE, FontStyle.Regular), bounds, stringFormat)[0].GetBounds(graphics).Width;

                    rect.X += width;
                    rect.Width -= width;

                    if (rect.Width <= 0)
                        break;

                    if (boldParts[nIndex] != sMatcPart)
                        break;
                }

                nIndex = nIndex + 1;
            }
        }


        private void autoCompleteListBox_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            // Passes an empty search string, so rows drawn through this handler have no red runs.
            autoCompleteListBox_DrawItem(sender, e, "");
        }

        /// <summary>
        /// Fills the hovered row blue, otherwise fills even-indexed rows light gray (rows 0, 2, 4)
        /// and leaves odd rows with the default background. The symbol is then drawn from a small
        /// inset and the description at the shared column.
        /// </summary>
        protected virtual void autoCompleteListBox_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e, string searchText)
        {
            e.DrawBackground();
            searchText = searchText.ToUpper();
            if (e.Index >= 0)
            {
                if (_hoverItem && _hoveredItemIndex == e.Index)
                {
                    using (Brush myBrush = new SolidBrush(Color.FromArgb(0, 127, 255)))
                    {
                        e.Graphics.FillRectangle(myBrush, e.Bounds);
                    }
                }
                else if (e.Index % 2 == 0) // alternate colors for every other entry for better readability
                {
                    using (Brush myBrush = new SolidBrush(Color.LightGray))
                    {
                        e.Graphics.FillRectangle(myBrush, e.Bounds);
                    }
                }
                SymbolLookupData symbolLookup = (SymbolLookupData)((ListBox)sender).Items[e.Index];

                string sFind = searchText;
                List<string> normalParts = new List<string>();
                List<string> boldParts = new List<string>();

                GetNormalAndBoldParts(symbolLookup.Symbol, sFind, ref normalParts, ref boldParts);
                Rectangle bounds = e.Bounds;
                // Offsets the text 10 pixels down and 10/3 = 3 pixels right, using integer
                // division.
                bounds.Y += LISTBOXFONTSIZE;
                bounds.X += LISTBOXFONTSIZE / 3;

                drawNormalAndBoldParts(ref bounds, e.Bounds, e.Graphics, normalParts, boldParts);

                GetNormalAndBoldParts(symbolLookup.Description, sFind, ref normalParts, ref boldParts);
                // Only X jumps to the shared description column; Y keeps its offset so both
                // columns sit on the same line.
                bounds.X = _descriptionStartPosition;
                drawNormalAndBoldParts(ref bounds, e.Bounds, e.Graphics, normalParts, boldParts);
            }
        }

        /// <summary>
        /// With the popup open, Shift+Enter or Tab commits the selected row and closes. Plain Enter
        /// closes and re-sends Enter so the key reaches the text box after focus returns to it.
        /// </summary>
        private void lstSymbolLookup_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return && e.Shift ||
                e.KeyCode == Keys.Tab)
            {
                if (_autoCompleteShown)
                {
                    if (_lstSymbolLookup.SelectedItem != null)
                        SetSymbol(_lstSymbolLookup.SelectedItem.ToString(), true);
                    // Also needed when no row is selected, since SetSymbol is then not called to
                    // close the popup.
                    HideAutoComplete(true);
                    return;
                }
            }
            if (e.KeyCode == Keys.Return && _autoCompleteShown)
            {
                HideAutoComplete(true);
                SendKeys.Send("{ENTER}");
            }
        }

        /// <summary>
        /// Marks every key press handled so typed characters do not reach the list's default
        /// handling.
        /// </summary>
        protected virtual void lstSymbolLookup_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Commits the clicked row through SetSymbol with update set, then closes the popup whether
        /// or not a row was selected.
        /// </summary>
        private void lstSymbolLookup_Click(object sender, EventArgs e)
        {
            if ((_lstSymbolLookup.SelectedItem != null))
            {
                SetSymbol(_lstSymbolLookup.SelectedItem.ToString(), true);
            }
            HideAutoComplete(true);
        }

        private void timerKeystroke_Tick(object sender, EventArgs e)
        {
            timerKeystroke_Tick(sender, e, "");
        }

        /// <summary>
        /// Stops the timer so each typing pause yields exactly one search. The search text is
        /// upper-cased before it is sent.
        /// </summary>
        protected virtual void timerKeystroke_Tick(object sender, EventArgs e, string searchText)
        {
            timerKeystroke.Stop();
            searchText = searchText.ToUpper();
            if (_running && _showLookup)
            {
                GetSuggestedSymbols(searchText);
            }
        }


        /// <summary>
        /// Stops the SurfManager instance only when it exists and is running; UnPauseSurfing
        /// restarts it with Start(false) only when it is paused.
        /// </summary>
        private void PauseSurfing()
        {
            SurfManager manager = SurfManager.Instance();
            if (manager != null && manager.IsRunning)
            {
                manager.Stop(true);
            }
        }

        private void UnPauseSurfing()
        {
            SurfManager manager = SurfManager.Instance();
            if (manager != null && manager.Paused)
            {
                manager.Start(false);
            }
        }

        /// <summary>
        /// Disposes the designer components, which include timerKeystroke; _popup is disposed
        /// separately in UnsubscribeEvents.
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
        /// Creates the timer inside components and hooks its Tick; the constructor then sets its
        /// interval.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timerKeystroke = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            //
            // timerKeystroke
            //
            this.timerKeystroke.Tick += new System.EventHandler(this.timerKeystroke_Tick);
            //
            // SymbolLookup
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "SymbolLookup";
            this.Size = new System.Drawing.Size(129, 24);
            this.ResumeLayout(false);
        }

        protected System.Windows.Forms.Timer timerKeystroke;
        private System.ComponentModel.IContainer components;
    }
    #endregion

    /// <summary>
    /// One search result as returned by the endpoint. The match flags arrive as strings: only "1"
    /// counts as true, and a missing field keeps the default "0".
    /// </summary>
    public class SymbolLookupData
    {
        [System.Text.Json.Serialization.JsonPropertyName("exact_match")]
        public string Exact_match { get; set; } = "0";

        [System.Text.Json.Serialization.JsonPropertyName("close_match")]
        public string Close_match { get; set; } = "0";

        [System.Text.Json.Serialization.JsonPropertyName("company_name")]
        public string CompanyName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("symbol")]
        public string Symbol { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("exchange")]
        public string Exchange { get; set; }

        public bool ExactMatch { get { return Exact_match == "1";  } }
        public bool CloseMatch { get { return Close_match == "1" ; } }
        /// <summary>
        /// Company name followed by the upper-cased exchange in parentheses, e.g. "Widget Co" and
        /// "abc" give "Widget Co(ABC)"; a null exchange gives the name alone.
        /// </summary>
        public string Description { get
            {
                string exchangeDisplay = Exchange != null ? "(" + Exchange.ToUpper() + ")" : "";
                return CompanyName + exchangeDisplay;
            }
        }

        /// <summary>
        /// represent the symbol as text
        /// </summary>
        public override string ToString()
        {
            string exchangeDisplay = Exchange != null ? "(" + Exchange.ToUpper() + ")" : "";
            // Pads the symbol to six characters and adds four spaces, so a space always follows
            // it; SetSymbol relies on that space to recover the symbol from a row's text.
            return Symbol?.PadRight(6) + "    " + CompanyName + exchangeDisplay; 
        }

    }

}
