/*
 * Provides a window for writing, checking, saving and deleting numbered user formulas kept on a
 * remote web service. On construction it fetches the formula list over HTTP and sorts it by the
 * number in each code. Existing entries fill the load list, codes U0 to U98 not on the server fill
 * the create-new list as blank placeholders, and all of them go into one dictionary. Each edit of
 * the source box posts the text for a syntax check, shows the verdict in a status label, places a
 * marker character at the reported error position and feeds the caret context to an optional help
 * window. Saving copies the form fields into the current FormulaInfo, moves it from the free list
 * into the sorted load list, posts it and then asks every open window that can refresh to do so.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Informacija;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.Properties;
using CyleNia.XML;

namespace CyleNia.TIProGUI.FormulaEditor
{
    public partial class FormulaEditor : Form, IFont, ISnapToGrid, ISaveLayout
    {
        /// <summary>
        /// Shared by every instance and keyed by FORM_TYPE; the explicit ISaveLayout property
        /// returns this same cache.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache(FORM_TYPE);

        /// <summary>
        /// Supplies the login manager whose credentials go into list, save and delete requests, and
        /// the send manager used for use-case recording.
        /// </summary>
        private readonly IConnectionMaster ConnectionMaster;
        private FontManager _fontManager;
        /// <summary>
        /// Keyed by InternalCode and holds both server entries and the blank placeholders made for
        /// free codes, so each code maps to exactly one FormulaInfo object.
        /// </summary>
        private readonly Dictionary<string, FormulaInfo> Formulas = new Dictionary<string, FormulaInfo>();
        private const float DEFAULT_FONT_SIZE = 8.25f;
        /// <summary>
        /// Set to true once a syntax check has finished and reset to false by delete. It does not
        /// stop checks; it decides whether the edit icon is shown and whether switching formulas
        /// asks to save first.
        /// </summary>
        private bool _suspendSyntaxChecking;
        private readonly Image _editImage;
        private readonly Image _saveImage;
        /// <summary>
        /// Inserted into the visible source at the reported error position; GetSource and
        /// UpdateHelp strip it, so it never reaches the server or the change comparison.
        /// </summary>
        private const char ERROR_MARKER = '▶';
        private const string ERROR_MARKER_STRING = "▶";
        /// <summary>
        /// True only while UpdateErrorLocation rewrites the text box, so the TextChanged and caret
        /// handlers do not start another check or help update from that rewrite.
        /// </summary>
        private bool internalUpdateInProgress;
        /// <summary>
        /// The entry that the save and delete buttons act on; it stays null until SetFormulaToSave
        /// accepts a formula with a valid code.
        /// </summary>
        private FormulaInfo FormulaToSave;
        /// <summary>
        /// Created on the first help button click and disposed when this form closes.
        /// </summary>
        private FormulaEditorHelp HelpWindow;

        /// <summary>
        /// Accepts "U" followed by one or two digits with no leading zero: U0, U7 and U42 match,
        /// while U05 and U100 do not.
        /// </summary>
        private static readonly Regex INTERNAL_CODE = new Regex("^U[1-9]?[0-9]$", RegexOptions.Compiled);

        private const string FORM_TYPE = "FORMULA_EDITOR_FORM";

        /// <summary>
        /// Pairs the label shown in a combo box (returned by ToString) with the code that is stored
        /// with the formula.
        /// </summary>
        private class Selectable
        {
            public readonly string User;
            public readonly string Internal;

            public Selectable(string User, string Internal)
            {
                this.User = User;
                this.Internal = Internal;
            }

            public override string ToString()
            {
                return User;
            }
        }

        /// <summary>
        /// One formula slot. InternalCode is readonly and identifies the slot, while the other
        /// fields are overwritten by save and clear.
        /// </summary>
        private class FormulaInfo
        {
            public readonly string InternalCode;
            public string Source;
            public string Description;
            public string Units;
            public string Format;
            public string Graphics;

            public FormulaInfo(string internalCode)
            {
                InternalCode = internalCode;
                Source = "";
                Description = "";
                Units = "";
                Format = "";
                Graphics = "";
            }

            /// <summary>
            /// Missing XML properties default to empty strings, matching a fresh placeholder.
            /// </summary>
            public FormulaInfo(XmlElement element)
            {
                InternalCode = element.Property("internal_code", "");
                Source = element.Property("source", "");
                Description = element.Property("description", "");
                Units = element.Property("units", "");
                Format = element.Property("format", "");
                Graphics = element.Property("graphics", "");
            }

            /// <summary>
            /// Keeps InternalCode, Format and Graphics, so a deleted slot remembers its last
            /// display settings.
            /// </summary>
            public void Clear()
            {
                Source = "";
                Description = "";
                Units = "";
            }

            /// <summary>
            /// Example: code "U3", description "Gap", units "%" gives "U3 — Gap (%)". Units appear
            /// only when a description is present, and a blank placeholder shows only "U3".
            /// </summary>
            public override string ToString()
            {
                var ans = InternalCode;
                if (Description != "")
                {
                    ans += " — " + Description;
                    if (Units != "") ans += " (" + Units + ")";
                }
                return ans;
            }
        }

        /// <summary>
        /// Holds the verdict parsed from the syntax-check response; ErrorLocation is an index into
        /// the marker-free source, or -1 when none is given.
        /// </summary>
        private class CompilerResult
        {
            public readonly bool Valid;
            public readonly bool TopList;
            public readonly string ErrorMessage;
            public readonly int ErrorLocation;

            public CompilerResult(XmlElement element)
            {
                Valid = element.Property("valid", false);
                TopList = element.Property("top-list", false);
                ErrorMessage = element.Property("error-message", "");
                ErrorLocation = element.Property("error-location", -1);
                // An invalid result with no message falls back to the element's inner text, or to
                // "Unknown Error." when the element is null or its text is blank.
                if ((!Valid) && string.IsNullOrWhiteSpace(ErrorMessage))
                {
                    var detail = "Unknown Error.";
                    if ((element != null) && (!string.IsNullOrWhiteSpace(element.InnerText)))
                        detail = element.InnerText;
                    ErrorMessage = detail;
                }
            }
        }

        /// <summary>
        /// Static wrappers for the four HTTP calls, all of which share a single HttpClient.
        /// </summary>
        private static class TempData
        {
            /// <summary>
            /// Because the client is shared, the header change made in SyntaxCheck also applies to
            /// every later list, save and delete request.
            /// </summary>
            private static readonly HttpClient _client = new HttpClient();

            /// <summary>
            /// Asks for every formula by sending "*" as the code together with the user's
            /// credentials, then turns each element yielded by Enum() on the response root into a
            /// FormulaInfo. Any failure returns an empty list, which leaves the load list empty and
            /// all codes U0 to U98 free.
            /// </summary>
            public static async Task<List<FormulaInfo>> GetFullList(ILoginManager loginManager)
            {
                try
                {
                    var uri = @"https://www.formulas.example/FormulaEditorAPI/List.php";
                    var args = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("internal_code", "*"),
                        new KeyValuePair<string, string>("username", loginManager.Username),
                        new KeyValuePair<string, string>("password", loginManager.Password)
                    });
                    var result = await _client.PostAsync(uri, args);
                    // A non-success status throws here and is handled by the catch that returns
                    // the empty list.
                    result.EnsureSuccessStatusCode();
                    string responseBody = await result.Content.ReadAsStringAsync();
                    var xmlResponse = new XmlDocument();
                    xmlResponse.LoadXml(responseBody);
                    var ans = new List<FormulaInfo>();
                    foreach (XmlElement element in xmlResponse.DocumentElement.Enum())
                    {
                        ans.Add(new FormulaInfo(element));
                    }
                    return ans;
                }
                catch (Exception e)
                {
                    e.ToString();
                    return new List<FormulaInfo>();
                }
            }

            /// <summary>
            /// Sends only the source text, with no credentials. There is no status check, so the
            /// response body is parsed as XML whatever status it came with.
            /// </summary>
            public static async Task<CompilerResult> SyntaxCheck(string source)
            {
                try
                {
                    var uri = @"https://www.formulas.example/FormulaEditorAPI/Check.php";
                    // From
                    // https://stackoverflow.com/questions/15731137/why-should-one-disable-the-http-protocol-expect-continue-directive
                    _client.DefaultRequestHeaders.ExpectContinue = false;
                    // Turning off Expect: 100-continue makes the client send the form body with
                    // the request instead of waiting for an interim reply first.
                    var args = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("source", source)
                    });
                    var result = await _client.PostAsync(uri, args);
                    string responseBody = await result.Content.ReadAsStringAsync();
                    var xmlResponse = new XmlDocument();
                    xmlResponse.LoadXml(responseBody);
                    return new CompilerResult(xmlResponse.DocumentElement);
                }
                catch (Exception e)
                {
                    e.ToString();
                    // A new XmlDocument has no DocumentElement, so null is passed to the
                    // CompilerResult constructor here.
                    return new CompilerResult(new XmlDocument().DocumentElement);
                }
            }

            /// <summary>
            /// Posts every field of the formula with the credentials. Errors are rethrown so that
            /// SaveButtonClick can show its error box.
            /// </summary>
            public static async Task Save(ILoginManager loginManager, FormulaInfo formulaToSave)
            {
                try
                {
                    var uri = @"https://www.formulas.example/FormulaEditorAPI/Save.php";
                    var args = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("username", loginManager.Username),
                        new KeyValuePair<string, string>("password", loginManager.Password),
                        new KeyValuePair<string, string>("internal_code", formulaToSave.InternalCode),
                        new KeyValuePair<string, string>("source", formulaToSave.Source),
                        new KeyValuePair<string, string>("description", formulaToSave.Description),
                        new KeyValuePair<string, string>("units", formulaToSave.Units),
                        new KeyValuePair<string, string>("format", formulaToSave.Format),
                        new KeyValuePair<string, string>("graphics", formulaToSave.Graphics)
                    });
                    var result = await _client.PostAsync(uri, args);
                    result.EnsureSuccessStatusCode();
                }
                catch (Exception e)
                {
                    e.ToString();
                    throw;
                }
            }

            /// <summary>
            /// The returned task is not awaited, so this returns as soon as the request starts, and
            /// the catch only covers exceptions thrown while starting it.
            /// </summary>
            internal static void Delete(ILoginManager loginManager, FormulaInfo formulaToSave)
            {
                try
                {
                    var url = new StringBuilder(@"https://www.formulas.example//FormulaEditorAPI/Remove.php");
                    var args = new FormUrlEncodedContent(new[]
                    {
                        new KeyValuePair<string, string>("username", loginManager.Username),
                        new KeyValuePair<string, string>("password", loginManager.Password),
                        new KeyValuePair<string, string>("internal_code", formulaToSave.InternalCode)
                    });
                    // Nobody really cares about the return code. 
                    // There wasn't an error if we timed out.
                    // Even if it took 10 seconds and there was an error we may have
                    // done all we can.  Wait for a hundred milliseconds is unlikely to
                    // help in this case.
                    _client.PostAsync(url.ToString(), args);
                }
                catch (HttpRequestException e)
                {
                    e.ToString();
                }
            }
        }

        /// <summary>
        /// InitializeComponent must run first so the controls exist. InitFromServerData is async
        /// void and returns at its first await, so the load and create lists fill later, after the
        /// format and graphics items below have been added.
        /// </summary>
        public FormulaEditor(IConnectionMaster connectionMaster)
        {
            InitializeComponent();
            _editImage = Resources.Edit;
            _saveImage = Resources.Save;
            WindowIconCache.SetIcon(this, false);

            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);
            _fontManager.selectTheFont();
            Font = GuiEnvironment.FontSettings;
            
            StartPosition = FormStartPosition.Manual;
            SetSnapToGrid(GuiEnvironment.SnapToGrid);

            ConnectionMaster = connectionMaster;
            GuiEnvironment.RecordUseCase("FormulaEditor.NewWindow", ConnectionMaster.SendManager);
            InitFromServerData();

            // Each label shows an example of the format and stores a short code. For instance
            // "1.00" stores "2", and "Price" stores "p".
            formatComboBox.Items.Add(new Selectable("Price", "p"));
            formatComboBox.Items.Add(new Selectable("1", "0"));
            formatComboBox.Items.Add(new Selectable("1.0", "1"));
            formatComboBox.Items.Add(new Selectable("1.00", "2"));
            formatComboBox.Items.Add(new Selectable("1.000", "3"));
            formatComboBox.Items.Add(new Selectable("1.0000", "4"));
            formatComboBox.Items.Add(new Selectable("1.00000", "5"));
            formatComboBox.SelectedIndex = 0;

            // "None" stores an empty string, the same value a new placeholder has for Graphics, so
            // SelectMatching picks it for such slots.
            graphicsComboBox.Items.Add(new Selectable("None", ""));
            graphicsComboBox.Items.Add(new Selectable("Position in Range", "%R"));
            graphicsComboBox.Items.Add(new Selectable("Triangles", "RBCone"));
            graphicsComboBox.SelectedIndex = 0;

            sourceDelayTextBox.Delay = 50;
        }

        /// <summary>
        /// Compares the numbers after the first character, so the order is numeric and not
        /// alphabetical: U9 against U10 compares 9 with 10 and returns -1. A code that does not
        /// parse, or an empty code whose Remove throws, compares as 0.
        /// </summary>
        private int formulasComparer(FormulaInfo formula1, FormulaInfo formula2)
        {
            // Each node must return 0 if equal, -1 or less if smaller, 1 or more of larger. 
            // All nodes are unqiue, so none are considered equal.
            try
            {
               int formula1Int;
               if (!int.TryParse(formula1.InternalCode.Remove(0, 1), out formula1Int))
               {
                  return 0;
               }
               int formula2Int;
               if (!int.TryParse(formula2.InternalCode.Remove(0, 1), out formula2Int))
               {
                  return 0;
               }
               if (formula1Int > formula2Int)
               {
                  return 1;
               }
               if (formula1Int == formula2Int)
               {
                  return 0;
               }
               return -1;
            }
            catch (Exception)
            {
               return 0;
            }
        }
        
        /// <summary>
        /// Fills both lists from the server result. Because the list is sorted first, the load list
        /// is in ascending order, and the loop below makes the free list ascending too.
        /// </summary>
        public async void InitFromServerData()
        {
            var list = await TempData.GetFullList(ConnectionMaster.LoginManager);
            list.Sort(formulasComparer);
            foreach (var element in list)
            {
                loadComboBox.Items.Add(element);
                Formulas[element.InternalCode] = element;
            }
            // Tries codes U0 to U98 and adds a blank placeholder for each one the server did not
            // return; a code already in the dictionary is skipped, so no slot appears in both
            // lists.
            for (int i = 0; i < 99; i++)
            {
                var internalCode = @"U" + i;
                if (!Formulas.ContainsKey(internalCode))
                {
                    var freeSpot = new FormulaInfo(internalCode);
                    createNewComboBox.Items.Add(freeSpot);
                    Formulas.Add(internalCode, freeSpot);
                }
            }
            // Makes the lowest free code the save target straight away, so Save and Delete are
            // enabled even when no existing formula is loaded.
            if (createNewComboBox.Items.Count > 0)
            {
                createNewComboBox.SelectedIndex = 0;
                SetInternalCodeFromFree();
            }
            // Selects the lowest-numbered existing formula, since the items were added in sorted
            // order.
            if (loadComboBox.Items.Count > 0)
            {
                loadComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same behavior as sourceDelayTextBox_TextChanged: re-check and refresh help unless the
        /// change came from UpdateErrorLocation.
        /// </summary>
        private void sourceTextBox_TextChanged(object sender, EventArgs e)
        {
            if (!internalUpdateInProgress)
            {
                CheckSyntaxSoon();
                UpdateHelp();
            }
        }

        /// <summary>
        /// A caret or selection move leaves the text unchanged, so only the help needs updating.
        /// </summary>
        private void OnSourceTextBoxSelectionChanged()
        {
            if (!internalUpdateInProgress)
            {
                UpdateHelp();
            }
        }

        /// <summary>
        /// Starts the check at once; the delay itself comes from the delay text box that raises the
        /// change events.
        /// </summary>
        private void CheckSyntaxSoon()
        {
            CheckSyntaxNow();
        }

        /// <summary>
        /// async void, so overlapping checks can run; only the one whose source still matches the
        /// box updates the display.
        /// </summary>
        private async void CheckSyntaxNow()
        {
            var source = GetSource();
            statusLabel.ForeColor = Color.Gray;
            statusLabel.Text = @"Checking...";
            // After the first completed check, any difference from the saved values shows the edit
            // icon.
            if (_suspendSyntaxChecking && isFormulaChanged())
            {
                statePictureBox.Image = _editImage;
                statePictureBox.Visible = true;
            }
            CompilerResult syntax;
            try
            {
                syntax = await TempData.SyntaxCheck(source);
            }
            catch (Exception error)
            {
                error.ToString();
                return;
            }
            // Drops the result if the user typed while the request was pending, so an old error
            // position is never marked in newer text. Both sides come from GetSource, so the
            // marker itself does not count as a change.
            if (source != GetSource()) return;
            if (syntax.Valid)
            {
                statusLabel.ForeColor = Color.Green;
                statusLabel.Text = @"✔ Valid for Alerts " + (syntax.TopList ? @"and Top Lists" : @"only");
                // Called with the default -1, which removes any old marker and inserts none.
                UpdateErrorLocation();
            }
            else
            {
                statusLabel.ForeColor = Color.Red;
                statusLabel.Text = @"✘ " + syntax.ErrorMessage;
                UpdateErrorLocation(syntax.ErrorLocation);
            }
            // From here on, loading another formula with unsaved changes asks whether to save, and
            // edits show the edit icon.
            if (!_suspendSyntaxChecking)
            {
                _suspendSyntaxChecking = true;
            }
        }

        /// <summary>
        /// Removes the old marker, inserts a new one at location, and moves the caret and selection
        /// so they stay next to the same characters. Example: text "a+b" with the caret at 3 and
        /// location 2 becomes "a+▶b" with the caret at 4; a later call with -1 finds the marker at
        /// 2 and moves the caret back to 3.
        /// </summary>
        private void UpdateErrorLocation(int location = -1)
        {
            internalUpdateInProgress = true;
            int start = sourceDelayTextBox.SelectionStart;
            int selectionEnd = start + sourceDelayTextBox.SelectionLength;
            var text = sourceDelayTextBox.Text;
            // If we add two copies of ERROR_MARKER I'm not going to catch it fast enough.
            int found = text.IndexOf(ERROR_MARKER);
            // Remove the old marker and update the cursor to avoid cleaning up.
            if (found >= 0)
            {
                if (selectionEnd > found)
                {
                    selectionEnd--;
                    if (start > found)
                    {
                        start--;
                    }
                }
                text = text.Replace(ERROR_MARKER_STRING, @"");
            }
            // Add the marker and update the cursor.
            if (location >= 0)
            {
                // The location refers to the marker-free text sent for checking, and that is what
                // text holds after the removal above.
                text = text.Insert(location, ERROR_MARKER_STRING);
                if (start >= location)
                {
                    start++;
                    if (selectionEnd >= location)
                    {
                        selectionEnd++;
                    }
                }
            }
            // Assigning Text raises TextChanged; internalUpdateInProgress is still true, so no new
            // check starts.
            sourceDelayTextBox.Text = text;
            sourceDelayTextBox.SelectionStart = start;
            sourceDelayTextBox.SelectionLength = selectionEnd - start;
            internalUpdateInProgress = false;
        }

        /// <summary>
        /// The text as the server and the saved formula see it, without the error marker.
        /// </summary>
        private string GetSource()
        {
            return sourceDelayTextBox.Text.Replace(@"▶", "");
        }
        
        private static bool InternalCodeIsValid(string internalCode)
        {
            return INTERNAL_CODE.IsMatch(internalCode);
        }
        
        /// <summary>
        /// There are two controls where the user chooses what to save.  And there's another syncing with server thread in the background.
        /// This is a central place where we can always do the right thing.
        /// </summary>
        /// <param name="formulaToSave"></param>
        private void SetFormulaToSave(FormulaInfo formulaToSave)
        {
            if (formulaToSave == null) return;
            // Placeholders and entries whose code fails the pattern are ignored, so the previous
            // target and button states remain in place.
            if (!InternalCodeIsValid(formulaToSave.InternalCode)) return;
            FormulaToSave = formulaToSave;
            whichToSaveLabel.Text = formulaToSave.InternalCode;
            // The preview picture is loaded from a URL built from the internal code.
            whichToSavePictureBox.ImageLocation = @"https://static.formulas.example/Filters/Min" + formulaToSave.InternalCode + ".gif";
            saveButton.Enabled = true;
            deleteButton.Enabled = true;
        }

        private void SetInternalCodeFromFree()
        {
            // The as-cast yields null when nothing is selected, which leaves the current target
            // unchanged.
            var chosen = createNewComboBox.SelectedItem as FormulaInfo;
            if (chosen != null)
            {
                SetFormulaToSave(chosen);
            }
        }

        private void createNewComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            SetInternalCodeFromFree();
        }

        /// <summary>
        /// Selects the first item whose stored code equals internalName. If none matches, for
        /// example a stored format of "7", the current selection stays as it is.
        /// </summary>
        private static void SelectMatching(ComboBox control, string internalName)
        {
            foreach (var o in control.Items)
            {
                var selectable = o as Selectable;
                if (selectable != null && selectable.Internal == internalName)
                {
                    control.SelectedItem = o;
                    return;
                }
            }
        }

        private void loadComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            var newFormula = loadComboBox.SelectedItem as FormulaInfo;
            if (newFormula == null) return;

            // Asks only after a check has completed and the editor differs from the current
            // target. Answering Yes saves the current formula and returns, so the newly chosen
            // formula is not loaded by this call.
            if (_suspendSyntaxChecking && isFormulaChanged())
            {
                using (new CenterWinDialog(this))
                {
                    if (MessageBox.Show("Save Formula?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        SaveButtonClick();
                        return;
                    }
                }
            }

            // Setting the source text raises TextChanged, which starts a syntax check of the
            // loaded formula.
            descriptionTextBox.Text = newFormula.Description;
            sourceDelayTextBox.Text = newFormula.Source;
            unitsTextBox.Text = newFormula.Units;
            
            SelectMatching(formatComboBox, newFormula.Format);
            SelectMatching(graphicsComboBox, newFormula.Graphics);

            SetFormulaToSave(newFormula);
            // Hides the edit or saved icon, because the editor now matches the stored values.
            statePictureBox.Visible = false;
        }

        /// <summary>
        /// Returns false when there is no target. Otherwise it compares the marker-free source,
        /// description, units and the codes of the two combo boxes with the stored values.
        /// </summary>
        private bool isFormulaChanged()
        {
            if (FormulaToSave == null)
                return false;

            // When a combo box holds no Selectable, that field counts as unchanged.
            bool formatChanged = false;
            Selectable s = formatComboBox.SelectedItem as Selectable;
            if (s != null)
                formatChanged = FormulaToSave.Format != s.Internal;

            bool graphicChanged = false;
            s = graphicsComboBox.SelectedItem as Selectable;
            if (s != null)
                graphicChanged = FormulaToSave.Graphics != s.Internal;

            return (!GetSource().Equals(FormulaToSave.Source)
                || !descriptionTextBox.Text.Equals(FormulaToSave.Description)
                || !unitsTextBox.Text.Equals(FormulaToSave.Units)
                || formatChanged || graphicChanged);
        }
      
        private void saveButton_Click(object sender, EventArgs e)
        {
            SaveButtonClick();
        }

        /// <summary>
        /// Copies the editor fields into FormulaToSave, moves the entry from the free list into the
        /// load list, and only then posts it, so the lists already show the new state while the
        /// request runs.
        /// </summary>
        private async void SaveButtonClick()
        {
            GuiEnvironment.RecordUseCase("FormulaEditor.SaveButton", ConnectionMaster.SendManager);
            
            FormulaToSave.Description = descriptionTextBox.Text;
            FormulaToSave.Source = GetSource();
            FormulaToSave.Units = unitsTextBox.Text;
            var selectedFormat = formatComboBox.SelectedItem as Selectable;
            if (selectedFormat != null)
            {
                FormulaToSave.Format = selectedFormat.Internal;
            }
            var graphics = graphicsComboBox.SelectedItem as Selectable;
            if (graphics != null)
            {
                FormulaToSave.Graphics = graphics.Internal;
            }

            if (createNewComboBox.Items.Contains(FormulaToSave))
                createNewComboBox.Items.Remove(FormulaToSave);

            var formulaIndex = loadComboBox.Items.IndexOf(FormulaToSave);
            // A new entry's position is found by sorting a copy of the load list with it added.
            // For example, saving U3 into U1, U5 gives U1, U3, U5, so it is inserted at index 1
            // and selected.
            if (formulaIndex == -1) //Add formula
            {
                var sortingList = loadComboBox.Items.Cast<FormulaInfo>().ToList();
                sortingList.Add(FormulaToSave);
                sortingList.Sort(formulasComparer);
                var formulaSpot = sortingList.IndexOf(FormulaToSave);
                if (formulaSpot > -1)
                {
                    loadComboBox.Items.Insert(formulaSpot, FormulaToSave);
                    loadComboBox.SelectedIndex = formulaSpot;
                }
            }
            else
            {
                loadComboBox.SelectedIndex = formulaIndex;
            }
            try
            {
                await TempData.Save(ConnectionMaster.LoginManager, FormulaToSave);
            }
            catch (Exception)
            {
                using (new CenterWinDialog(this))
                {
                    MessageBox.Show("Unable to save the formula.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }
            // Shown only after the server accepted the save; a failure returns before this line.
            statePictureBox.Image = _saveImage;
            statePictureBox.Visible = true;
            // Lets other open windows that implement ICanRefreshNow reload, presumably to pick up
            // the changed formula; disposed forms are skipped.
            foreach (var forms in Application.OpenForms)
            {
                var form = forms as Form;
                if (form != null)
                {
                    if (!form.IsDisposed)
                    {
                        var windowInterface = forms as ICanRefreshNow;
                        if (windowInterface != null)
                            windowInterface.RefreshNow();
                    }
                }
            }
        }

        /// <summary>
        /// Blanks the slot and moves it back to the top of the free list, where selecting it makes
        /// it the save target again. The flag is reset so no save prompt appears until the next
        /// check finishes, and the server request is started only after the local lists have
        /// changed.
        /// </summary>
        private void deleteButton_Click(object sender, EventArgs e)
        {
            FormulaToSave.Clear();
            createNewComboBox.Items.Remove(FormulaToSave);
            loadComboBox.Items.Remove(FormulaToSave);
            createNewComboBox.Items.Insert(0, FormulaToSave);
            createNewComboBox.SelectedIndex = 0;

            _suspendSyntaxChecking = false;
            TempData.Delete(ConnectionMaster.LoginManager, FormulaToSave);
            GuiEnvironment.RecordUseCase("FormulaEditor.DeleteButton", ConnectionMaster.SendManager);
        }

        /// <summary>
        /// Exposes the shared static cache through the interface.
        /// </summary>
        WindowIconCache ISaveLayout.WindowIconCache
        {
            get { return WindowIconCache; }
        }

        public bool Pinned { get; set; }
        
        /// <summary>
        /// Creates the help window once and positions it relative to this form. Later clicks reuse
        /// it, bring it to the front and restore it if it was minimized.
        /// </summary>
        private void helpButton_Click(object sender, EventArgs e)
        {
            if (HelpWindow == null)
            {
                HelpWindow = new FormulaEditorHelp();
                GuiEnvironment.SetWindowOpeningPosition(HelpWindow, this);
            }
            UpdateHelp();
            HelpWindow.Show();
            HelpWindow.BringToFront();
            HelpWindow.WindowState = FormWindowState.Normal;
            GuiEnvironment.RecordUseCase("FormulaEditor.HelpButton", ConnectionMaster.SendManager);
        }

        // This only updates the help window when it is open, but the code checks
        // whether it is open for us.

        private void UpdateHelp()
        {
            // Splits the text into the part before the selection, the selected part and the part
            // after it, strips the marker from each, and lets the help window highlight the names
            // found there.
            if (HelpWindow != null)
            {
                // These things don't count as thread safe (Control object) so we have to call them directly.
                var text = sourceDelayTextBox.Text;
                var left = text.Substring(0, sourceDelayTextBox.SelectionStart).Replace(ERROR_MARKER_STRING, @"");
                var about = sourceDelayTextBox.SelectedText.Replace(ERROR_MARKER_STRING, @"");
                var right = text.Substring(sourceDelayTextBox.SelectionStart+sourceDelayTextBox.SelectionLength);
                right = right.Replace(ERROR_MARKER_STRING, @"");
                HelpWindow.HighlightNamedItems(left, about, right);
            }
        }

        /// <summary>
        /// Disposes the help window together with this form, since it is created and owned here.
        /// </summary>
        private void FormulaEditor_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (HelpWindow != null)
            {
                HelpWindow.Dispose();
            }
        }

        /// <summary>
        /// Part of IFont: re-applies the global font setting.
        /// </summary>
        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
        }

        /// <summary>
        /// The Windows 10 size adjustments are set only when snapping is turned on.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            if (GuiEnvironment.RunningWin10 && enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        public void SaveLayout(XmlNode parent)
        {
            
        }

        // If you choose help for something but then go to the code window, we want the help to change automatically.
        // So that we update on changes to the selected text or the carent position but not when something else happens. 

        private void sourceDelayTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                    case Keys.Back:
                        // Skip over the ▶ marker so that backspace removes the character in front of it.
                        if (sourceDelayTextBox.SelectionLength == 0 &&
                            sourceDelayTextBox.SelectionStart > 0 &&
                            sourceDelayTextBox.Text[sourceDelayTextBox.SelectionStart - 1] == ERROR_MARKER)
                        {
                           sourceDelayTextBox.SelectionStart--;
                        }
                        break;
                    // Mirror of the Back case: moves the caret past a marker directly after it, so
                    // Delete removes the next real character.
                    case Keys.Delete:
                        if (sourceDelayTextBox.SelectionLength == 0 &&
                            sourceDelayTextBox.SelectionStart < sourceDelayTextBox.Text.Length &&
                            sourceDelayTextBox.Text[sourceDelayTextBox.SelectionStart] == ERROR_MARKER)
                        {
                           sourceDelayTextBox.SelectionStart++;
                        }
                        break;
            }
        }

        private void sourceDelayTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
        }

        /// <summary>
        /// Arrow keys move the caret without changing the text, so no TextChanged fires, and the
        /// help is refreshed here.
        /// </summary>
        private void sourceDelayTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Left:
                case Keys.Right:
                    if (!internalUpdateInProgress)
                    {
                        UpdateHelp();
                    }
                    break;
            }
        }

        private void sourceDelayTextBox_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
        }

        /// <summary>
        /// Each user edit of the source both re-checks syntax and refreshes the help; rewrites made
        /// by UpdateErrorLocation are skipped.
        /// </summary>
        private void sourceDelayTextBox_TextChanged(object sender, EventArgs e)
        {
            if (!internalUpdateInProgress)
            {
                CheckSyntaxSoon();
                UpdateHelp();
            }
        }

        /// <summary>
        /// A click can move the caret, so the help context is refreshed as well.
        /// </summary>
        private void sourceDelayTextBox_MouseClick(object sender, MouseEventArgs e)
        {
            if (!internalUpdateInProgress)
            {
                UpdateHelp();
            }
        }
    }
}
