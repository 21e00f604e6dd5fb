using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// The options dialog's state: the settings being edited, a copy of them as they were
    /// when the dialog opened, the page and brokerage tab shown, and the quick-button lists.
    /// Nothing reaches the program until Save; Discard leaves the program's settings as they
    /// were.
    /// </summary>
    public sealed class OptionsModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>How many quick buttons can be active at once.</summary>
        public const int MaxActiveButtons = 10;

        // The HTTP timeout is edited in seconds; it is kept between a tenth of a second and a
        // minute, on whole tenths.
        public const int MinTimeoutMs = 100;
        public const int MaxTimeoutMs = 60000;

        private readonly IOptionsWorld _world;
        private readonly OptionsValues _values;
        private OptionsValues _original;
        private OptionsPage _page = OptionsPage.General;
        private BrokerageTab _tab = BrokerageTab.Orders;
        private bool _hasChanges;
        private bool _finished;
        private bool _disposed;
        private List<QuickButtonSetup> _defaultButtons;

        public OptionsModel(IOptionsWorld world)
        {
            if (world == null) throw new ArgumentNullException("world");
            _world = world;
            OptionsValues now = world.Read() ?? new OptionsValues();
            _original = now.Clone();
            _values = now.Clone();
            _values.PropertyChanged += OnValuesChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>A line for the status bar, and whether it reports a problem.</summary>
        public event Action<string, bool> Notice;

        /// <summary>Raised once the dialog is done, with whether the settings were saved.</summary>
        public event Action<bool> Finished;

        public IOptionsWorld World { get { return _world; } }

        /// <summary>The settings being edited.</summary>
        public OptionsValues Values { get { return _values; } }

        public string WindowTitle { get { return "Options"; } }

        /// <summary>The pages on the rail, in order.</summary>
        public IList<OptionsPage> Pages
        {
            get { return (OptionsPage[])Enum.GetValues(typeof(OptionsPage)); }
        }

        public OptionsPage Page
        {
            get { return _page; }
            set
            {
                if (_page == value) return;
                _page = value;
                Raise("Page");
            }
        }

        public BrokerageTab Tab
        {
            get { return _tab; }
            set
            {
                if (_tab == value) return;
                _tab = value;
                Raise("Tab");
            }
        }

        /// <summary>Whether any setting differs from what the dialog opened with.</summary>
        public bool HasChanges { get { return _hasChanges; } }

        /// <summary>Leaving now would throw changes away.</summary>
        public bool NeedsConfirmationToLeave { get { return !_finished && _hasChanges; } }

        /// <summary>Whether the program's settings were written while the dialog was up.</summary>
        public bool SettingsWereWritten { get; private set; }

        public string TitleOf(OptionsPage page)
        {
            switch (page)
            {
                case OptionsPage.General: return "General";
                case OptionsPage.Connection: return "Connection";
                case OptionsPage.Layouts: return "Layouts";
                case OptionsPage.TimeOptions: return "Time Options";
                case OptionsPage.SocialNetworks: return "Social Networks";
                case OptionsPage.Upgrade: return "Upgrade";
                case OptionsPage.Brokerage: return "Brokerage";
                case OptionsPage.AiTradeSize: return "AI Trade Sizing";
                case OptionsPage.Notifications: return "Notifications";
                default: return page.ToString();
            }
        }

        public string TitleOf(BrokerageTab tab)
        {
            switch (tab)
            {
                case BrokerageTab.Orders: return "Orders";
                case BrokerageTab.QuickButtons: return "Quick Buttons";
                case BrokerageTab.Connect: return "Connect";
                case BrokerageTab.Calculations: return "Calculations";
                default: return tab.ToString();
            }
        }

        /// <summary>
        /// Shows a page by its name or title, and on the Brokerage page a tab by its name;
        /// false when there is no such page, and the page stays as it was.
        /// </summary>
        public bool GoTo(string page, string sheet = null)
        {
            OptionsPage? found = Find(page, Pages, p => TitleOf(p));
            if (found == null) return false;
            Page = found.Value;
            BrokerageTab? tab = Find(sheet, (BrokerageTab[])Enum.GetValues(typeof(BrokerageTab)), t => TitleOf(t));
            if (tab != null) Tab = tab.Value;
            return true;
        }

        private static T? Find<T>(string name, IEnumerable<T> all, Func<T, string> title) where T : struct
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string wanted = name.Replace(" ", "").Trim();
            foreach (T one in all)
                if (string.Equals(one.ToString(), wanted, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(title(one).Replace(" ", ""), wanted, StringComparison.OrdinalIgnoreCase))
                    return one;
            return null;
        }

        /// <summary>Snaps an HTTP timeout to whole tenths of a second within the allowed range.</summary>
        public static int SnapTimeout(int milliseconds)
        {
            int clamped = Math.Max(MinTimeoutMs, Math.Min(MaxTimeoutMs, milliseconds));
            return (int)Math.Round(clamped / 100.0) * 100;
        }

        /// <summary>Writes the settings to the program and finishes.</summary>
        public void Save()
        {
            if (_finished) return;
            try
            {
                _world.Write(_values.Clone());
            }
            catch (Exception ex)
            {
                _world.Log("OptionsV2 - the options could not be saved: " + ex.GetType().Name + ": " + ex.Message);
                if (Notice != null) Notice("The options could not be saved: " + ex.Message, true);
                return;
            }
            SettingsWereWritten = true;
            _original = _values.Clone();
            SetHasChanges(false);
            Finish(true);
        }

        /// <summary>Leaves without writing; the program keeps the settings it had.</summary>
        public void Discard()
        {
            if (_finished) return;
            Finish(false);
        }

        private void Finish(bool saved)
        {
            _finished = true;
            Action<bool> finished = Finished;
            if (finished != null) finished(saved);
        }

        /// <summary>Puts the hashtags back to the program's defaults.</summary>
        public void ResetHashtags()
        {
            IList<string> defaults = _world.DefaultHashtags ?? new List<string>();
            _values.HashtagsText = string.Join(Environment.NewLine, defaults);
        }

        // -------- Trade sizes, applied at once --------

        /// <summary>Puts the AI trade size back to what the program starts with.</summary>
        public void RestoreAiDefaults()
        {
            OptionsValues fresh = new OptionsValues();
            _values.AiSizing = fresh.AiSizing;
            _values.AiDollars = fresh.AiDollars;
            _values.AiShares = fresh.AiShares;
            _values.AiRisk = fresh.AiRisk;
            _values.HollyDollars = fresh.HollyDollars;
        }

        /// <summary>
        /// Writes the AI trade size to the program now, leaving every other change for Save.
        /// </summary>
        public void ApplyAiTradeSize()
        {
            ApplyNow("The AI trade size is saved.", kept =>
            {
                kept.AiSizing = _values.AiSizing;
                kept.AiDollars = _values.AiDollars;
                kept.AiShares = _values.AiShares;
                kept.AiRisk = _values.AiRisk;
                kept.HollyDollars = _values.HollyDollars;
                kept.ChartFollowsAiSignal = _values.ChartFollowsAiSignal;
            });
        }

        /// <summary>Puts the Money Machine size back to what the program starts with.</summary>
        public void RestoreMoneyMachineDefault()
        {
            OptionsValues fresh = new OptionsValues();
            _values.MmSize = fresh.MmSize;
            _values.MmMode = fresh.MmMode;
        }

        /// <summary>
        /// Writes the Money Machine size to the program now, leaving every other change for Save.
        /// </summary>
        public void ApplyMoneyMachineSize()
        {
            ApplyNow("The Money Machine size is saved.", kept =>
            {
                kept.MmSize = _values.MmSize;
                kept.MmMode = _values.MmMode;
            });
        }

        // The settings the dialog opened with, with only some values taken from the edit, are
        // written; those values then count as unchanged.
        private void ApplyNow(string done, Action<OptionsValues> take)
        {
            OptionsValues kept = _original.Clone();
            take(kept);
            try
            {
                _world.Write(kept.Clone());
            }
            catch (Exception ex)
            {
                _world.Log("OptionsV2 - a size could not be saved: " + ex.GetType().Name + ": " + ex.Message);
                if (Notice != null) Notice("It could not be saved: " + ex.Message, true);
                return;
            }
            SettingsWereWritten = true;
            _original = kept;
            SetHasChanges(!_values.SameAs(_original));
            if (Notice != null) Notice(done, false);
        }

        // -------- Quick buttons --------

        /// <summary>The buttons that come with the application, read once.</summary>
        public IList<QuickButtonSetup> DefaultButtons
        {
            get
            {
                if (_defaultButtons == null)
                    _defaultButtons = (_world.DefaultButtons() ?? new List<QuickButtonSetup>()).ToList();
                return _defaultButtons;
            }
        }

        public bool CanAddButton { get { return _values.ActiveButtons.Count < MaxActiveButtons; } }

        public bool IsActive(QuickButtonSetup button)
        {
            return button != null && _values.ActiveButtons.Any(b => b.ID == button.ID);
        }

        /// <summary>Makes one of the user's own buttons active.</summary>
        public void ActivateButton(QuickButtonSetup button)
        {
            if (button == null || IsActive(button)) return;
            if (!CanAddButton) { TooMany(); return; }
            _values.ActiveButtons = _values.ActiveButtons.Concat(new[] { button }).ToList();
        }

        /// <summary>Makes a copy of a default button active, so the default stays as it came.</summary>
        public void ActivateDefaultButton(QuickButtonSetup button)
        {
            if (button == null) return;
            if (!CanAddButton) { TooMany(); return; }
            QuickButtonSetup copy = button.Copy();
            copy.DefaultButton = true;
            _values.ActiveButtons = _values.ActiveButtons.Concat(new[] { copy }).ToList();
        }

        public void DeactivateButton(QuickButtonSetup button)
        {
            if (button == null) return;
            _values.ActiveButtons = _values.ActiveButtons.Where(b => b.ID != button.ID).ToList();
        }

        /// <summary>Moves an active button up (negative) or down (positive) the list.</summary>
        public void MoveActiveButton(QuickButtonSetup button, int by)
        {
            List<QuickButtonSetup> list = _values.ActiveButtons.ToList();
            int from = list.FindIndex(b => button != null && b.ID == button.ID);
            if (from < 0) return;
            int to = Math.Max(0, Math.Min(list.Count - 1, from + by));
            if (to == from) return;
            QuickButtonSetup moving = list[from];
            list.RemoveAt(from);
            list.Insert(to, moving);
            _values.ActiveButtons = list;
        }

        public void RestoreDefaultButtons()
        {
            _values.ActiveButtons = DefaultButtons.Take(MaxActiveButtons).Select(b =>
            {
                QuickButtonSetup copy = b.Copy();
                copy.DefaultButton = true;
                return copy;
            }).ToList();
        }

        /// <summary>Opens the editor on a new button and keeps it among the user's own.</summary>
        public void CreateButton()
        {
            QuickButtonSetup made = _world.EditButton("Add", new QuickButtonSetup());
            if (made == null) return;
            _values.CustomButtons = _values.CustomButtons.Concat(new[] { made }).ToList();
        }

        /// <summary>A copy of any button, opened in the editor and kept among the user's own.</summary>
        public void DuplicateButton(QuickButtonSetup button)
        {
            if (button == null) return;
            QuickButtonSetup copy = button.Copy();
            copy.DefaultButton = false;
            copy.ButtonName = (button.ButtonName ?? "") + " copy";
            QuickButtonSetup made = _world.EditButton("Add", copy);
            if (made == null) return;
            _values.CustomButtons = _values.CustomButtons.Concat(new[] { made }).ToList();
        }

        /// <summary>Edits one of the user's own buttons; an active copy of it changes too.</summary>
        public void EditCustomButton(QuickButtonSetup button)
        {
            if (button == null) return;
            QuickButtonSetup edited = _world.EditButton("Edit", QuickButtons.Clone(button));
            if (edited == null) return;
            _values.CustomButtons = _values.CustomButtons.Select(b => b.ID == edited.ID ? edited : b).ToList();
            _values.ActiveButtons = _values.ActiveButtons.Select(b => b.ID == edited.ID ? QuickButtons.Clone(edited) : b).ToList();
        }

        /// <summary>Deletes one of the user's own buttons; a button in use is kept.</summary>
        public void DeleteCustomButton(QuickButtonSetup button)
        {
            if (button == null) return;
            if (IsActive(button))
            {
                if (Notice != null) Notice("This button is in use. Remove it from the active buttons first.", true);
                return;
            }
            _values.CustomButtons = _values.CustomButtons.Where(b => b.ID != button.ID).ToList();
        }

        private void TooMany()
        {
            if (Notice != null) Notice("Maximum active buttons allowed. Please remove a button to add a new one.", true);
        }

        // -------- Bookkeeping --------

        private void OnValuesChanged(object sender, PropertyChangedEventArgs e)
        {
            SetHasChanges(!_values.SameAs(_original));
        }

        private void SetHasChanges(bool value)
        {
            if (_hasChanges == value) return;
            _hasChanges = value;
            Raise("HasChanges");
        }

        private void Raise(string name)
        {
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed != null) changed(this, new PropertyChangedEventArgs(name));
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _values.PropertyChanged -= OnValuesChanged;
        }
    }
}
