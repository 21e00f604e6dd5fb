using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CyleNia.TIProSpeechManager;
using CyleNia.TIProGUI.ModernCard;

namespace CyleNia.TIProGUI.ModernActions
{
    /// <summary>
    /// The Actions settings card: sound on/off, which sound (Beep / wav / Text to speech),
    /// the wav file, the voice, volume and balance, play it now, pop the alert
    /// window up.
    /// </summary>
    public partial class ActionsCardView : UserControl
    {
        public ActionsCardView()
        {
            InitializeComponent();
        }

        private ActionsCardRequest _request;
        private Actions _draft;
        private bool _loading;

        /// <summary>Which events the card watches, each with its label and fine print.</summary>
        private readonly List<ActionsCardEvent> _events = new List<ActionsCardEvent>();

        /// <summary>The card's own sentence about itself, kept: it is put back when the request
        /// brings none of its own.</summary>
        private string _defaultIntro;

        /// <summary>OK was pressed: the caller writes this back into the window's own stored settings.</summary>
        public event Action<Actions> Applied;

        /// <summary>Closed, by OK or by Cancel: the caller takes the card away.</summary>
        public event Action Closed;

        /// <summary>
        /// Plays the draft as it would be played. When not given, the card plays through
        /// Actions.PlaySoundNow.
        /// </summary>
        public Func<Actions, string, bool> Play { get; set; }

        /// <summary>
        /// Asks which sound file to use, startIn being where it would open. Returns the chosen
        /// path, or null to have changed nothing. When not given, the standard Windows dialog
        /// is opened.
        /// </summary>
        public Func<string, string> ChooseFile { get; set; }

        /// <summary>What the card is editing now, for reading.</summary>
        public Actions Draft
        {
            get { return _draft; }
        }

        /// <summary>
        /// Which events the card watches and whether each is on, for reading.
        /// </summary>
        public IReadOnlyList<ActionsCardEvent> Events
        {
            get { return _events; }
        }

        /// <summary>Which window and which settings this is for, for reading.</summary>
        public ActionsCardRequest Request
        {
            get { return _request; }
        }

        /// <summary>Show (or re-aim) the card at another window's settings.</summary>
        public void Show(ActionsCardRequest request)
        {
            _request = request;
            // The draft is a separate Actions copied from the request, so edits stay off the
            // window's settings until OK hands the draft to Applied; Cancel leaves them as they
            // were.
            _draft = new Actions(request.Owner);
            _draft.CopyFrom(request.Current);
            // A Custom sound with no file name is shown as Beep, so the card never opens on a file
            // choice with nothing to play.
            if (_draft.SoundType == SoundType.Custom &&
                string.IsNullOrEmpty(_draft.SoundFile))
                _draft.SoundType = SoundType.Beep;

            // Setting the boxes, pills and sliders below raises their Checked and ValueChanged
            // handlers; _loading makes those handlers return, so loading does not write back into
            // the draft or refresh half-built panels.
            _loading = true;
            try
            {
                BuildEventBoxes(request.Events);

                playBox.IsChecked = _draft.PlaySound;
                BuildSoundPills();
                BuildVoicePills();
                verboseBox.IsChecked = _draft.VerboseTextToSpeech;
                // The sliders run 0 to 100, so a stored volume or balance outside that range is
                // shown at the nearest end; the draft keeps its own value until the slider is
                // moved.
                volumeSlider.Value = Clamp(_draft.Volume);
                balanceSlider.Value = Clamp(_draft.Balance);
                // The pop-up box is only ever checked where popping up is possible, whatever the
                // stored ShowWindow says.
                popBox.IsChecked = _draft.ShowWindow && request.CanPopUp;
            }
            finally
            {
                _loading = false;
            }

            popBox.Visibility = request.CanPopUp ? Visibility.Visible : Visibility.Collapsed;
            popNote.Text = request.CanPopUp
                ? "Brings the window in front of your other windows, and up from the taskbar if it was minimized."
                : !string.IsNullOrEmpty(request.NoPopUpReason)
                    ? request.NoPopUpReason
                    : "This window is in a dock, so it is already in front of its tab: there is nothing to pop up. Take it out of the dock to be able to turn that on.";

            // The intro from the XAML is captured once, on the first Show, before any request can
            // overwrite it; later requests with no Intro get that first text back.
            if (string.IsNullOrEmpty(_defaultIntro)) _defaultIntro = intro.Text;
            intro.Text = string.IsNullOrEmpty(request.Intro) ? _defaultIntro : request.Intro;
            verboseBox.Content = "Say the whole " + AlertActionTexts.Noun(request.Kind) + ", not only the symbol";

            status.Text = "";
            // Refresh runs after _loading is cleared and reads _request, so it must come after
            // _request is set.
            Refresh();
        }

        private static double Clamp(int value)
        {
            // Example: -5 gives 0, 140 gives 100, 37 stays 37.
            return Math.Max(0, Math.Min(100, value));
        }

        // ------------------------------------------------------------------ the sound

        /// <summary>Whichever of volume, balance, say-verbose and the rest apply to this sound is
        /// shown, and only that; the sentence under the sound line says what the voice will read.</summary>
        private void Refresh()
        {
            bool on = playBox.IsChecked == true;
            SoundType type = _draft.SoundType;

            soundPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // The sub-panels are hidden by sound type even while the whole sound panel is
            // collapsed, so turning sound back on shows the right ones without another pass.
            voicePanel.Visibility = ActionsCardRules.ShowsVoice(type)
                ? Visibility.Visible : Visibility.Collapsed;
            filePanel.Visibility = ActionsCardRules.ShowsFile(type)
                ? Visibility.Visible : Visibility.Collapsed;
            volumePanel.Visibility = ActionsCardRules.ShowsVolume(type)
                ? Visibility.Visible : Visibility.Collapsed;
            balancePanel.Visibility = ActionsCardRules.ShowsBalance(type)
                ? Visibility.Visible : Visibility.Collapsed;

            // Said here in words, because silence from the Try button would otherwise look broken.
            mutedNote.Visibility = on && GuiEnvironment.MuteSounds
                ? Visibility.Visible : Visibility.Collapsed;

            volumeText.Text = _draft.Volume + "%";
            balanceText.Text = ActionsCardRules.BalanceText(_draft.Balance);

            fileBox.Text = ActionsCardRules.FileText(_draft.SoundFile, _draft.GetDefaultSoundParameter());
            fileBox.ToolTip = string.IsNullOrEmpty(_draft.SoundFile)
                ? _draft.GetDefaultSoundParameter() : _draft.SoundFile;

            string noFile = _request.Kind == AlertActionsFor.Execution
                ? "That file is not there: nothing plays for a fill."
                : "That file is not there: Windows' beep plays instead.";
            // With no file chosen, the default sound is the one checked for being there, as that
            // is what would play.
            fileNote.Text = FileExists(_draft.SoundFile ?? _draft.GetDefaultSoundParameter())
                ? "A .wav file. Any other file will not play." : noFile;

            saysNote.Text = "Says: “" + AlertActionTexts.SampleSpeech(_draft, _request.Kind, _request.WindowName) + "”";

            tryNote.Text = type == SoundType.TextToSpeech
                ? "Says an " + AlertActionTexts.Noun(_request.Kind) + " as it would be said"
                : "Plays it once";
        }

        private static bool FileExists(string path)
        {
            try { return !string.IsNullOrWhiteSpace(path) && System.IO.File.Exists(path); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Each rebuild clears the old pills, so repeated Show calls do not stack them; the choices
        /// offered depend on the current sound type.
        /// </summary>
        private void BuildSoundPills()
        {
            soundPills.Children.Clear();
            foreach (SoundType choice in ActionsCardRules.Choices(_draft.SoundType))
            {
                RadioButton pill = new RadioButton
                {
                    Content = ActionsCardRules.Label(choice),
                    Tag = choice,
                    GroupName = "ActionsSound",
                    Style = (Style)FindResource("Mc.Pill"),
                    Margin = new Thickness(0, 0, 8, 8),
                    IsChecked = choice == _draft.SoundType,
                };
                // The handler is added after IsChecked is set in the initializer, so building the
                // pills does not raise it.
                pill.Checked += SoundPill_Checked;
                soundPills.Children.Add(pill);
            }
        }

        /// <summary>
        /// The "If:" list: each event the window watches behind its own check box, with its
        /// fine print under it. The panel is hidden when there are none.
        /// </summary>
        private void BuildEventBoxes(IReadOnlyList<ActionsCardEvent> events)
        {
            eventBoxes.Children.Clear();
            _events.Clear();

            if (events != null)
                foreach (ActionsCardEvent ev in events)
                {
                    // Each event is copied, so ticking a box changes the card's own list, read
                    // through Events, and never the request's.
                    ActionsCardEvent own = new ActionsCardEvent
                    {
                        Key = ev.Key, Label = ev.Label, Note = ev.Note, On = ev.On
                    };
                    _events.Add(own);

                    CheckBox box = new CheckBox
                    {
                        Content = own.Label,
                        Tag = own,
                        IsChecked = own.On,
                        Style = (Style)FindResource("Mc.Check"),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Margin = new Thickness(0, 0, 0, string.IsNullOrEmpty(own.Note) ? 6 : 0),
                    };
                    box.Checked += Event_Changed;
                    box.Unchecked += Event_Changed;
                    eventBoxes.Children.Add(box);

                    if (!string.IsNullOrEmpty(own.Note))
                        eventBoxes.Children.Add(new TextBlock
                        {
                            Text = own.Note, Style = (Style)FindResource("Ac.Note"),
                            Margin = new Thickness(25, 2, 0, 8),
                        });
                }

            eventsPanel.Visibility = _events.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Event_Changed(object sender, RoutedEventArgs e)
        {
            // Boxes are built while _loading is set, so this only records clicks by the user.
            if (_loading) return;
            CheckBox box = (CheckBox)sender;
            ((ActionsCardEvent)box.Tag).On = box.IsChecked == true;
        }

        private void BuildVoicePills()
        {
            voicePills.Children.Clear();
            // The voices offered are passed the current one, so it has a pill to be shown checked.
            foreach (VoiceGender gender in ActionsCardRules.Voices(_draft.VoiceGender))
            {
                RadioButton pill = new RadioButton
                {
                    Content = gender.ToString(),
                    Tag = gender,
                    GroupName = "ActionsVoice",
                    Style = (Style)FindResource("Mc.Pill"),
                    Margin = new Thickness(0, 0, 8, 4),
                    IsChecked = gender == _draft.VoiceGender,
                };
                pill.Checked += VoicePill_Checked;
                voicePills.Children.Add(pill);
            }
        }

        // ------------------------------------------------------------------ handlers

        private void Play_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _draft == null) return;
            _draft.PlaySound = playBox.IsChecked == true;
            status.Text = "";
            Refresh();
        }

        private void Pop_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _draft == null) return;
            _draft.ShowWindow = popBox.IsChecked == true;
        }

        private void SoundPill_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading || _draft == null) return;
            SoundType type = (SoundType)((RadioButton)sender).Tag;
            _draft.SoundType = type;
            // So the file shown here is the file that would be played were it left alone.
            if (type == SoundType.Custom && string.IsNullOrEmpty(_draft.SoundFile))
                _draft.SoundFile = _draft.GetDefaultSoundParameter();
            status.Text = "";
            Refresh();
        }

        private void VoicePill_Checked(object sender, RoutedEventArgs e)
        {
            if (_loading || _draft == null) return;
            _draft.VoiceGender = (VoiceGender)((RadioButton)sender).Tag;
            Refresh();
        }

        private void Verbose_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading || _draft == null) return;
            _draft.VerboseTextToSpeech = verboseBox.IsChecked == true;
            Refresh();
        }

        private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loading || _draft == null) return;
            // The slider's double is rounded to a whole percent, for example 42.6 becomes 43.
            _draft.Volume = (int)Math.Round(volumeSlider.Value);
            volumeText.Text = _draft.Volume + "%";
        }

        private void Balance_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_loading || _draft == null) return;
            _draft.Balance = (int)Math.Round(balanceSlider.Value);
            balanceText.Text = ActionsCardRules.BalanceText(_draft.Balance);
        }

        /// <summary>
        /// Asks for a sound file through <see cref="ChooseFile"/>, starting in the directory the
        /// sounds ship in; without one, the standard Windows dialog is opened.
        /// </summary>
        private void Choose_Click(object sender, RoutedEventArgs e)
        {
            if (_draft == null) return;
            string sounds = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Sounds");
            // A ChooseFile given by the caller replaces the Windows dialog; the Sounds folder
            // beside the program is where either starts.
            string chosen = (ChooseFile ?? AskWindows).Invoke(sounds);
            // Null or empty means the choice was cancelled: the draft and status stay as they
            // were.
            if (string.IsNullOrEmpty(chosen)) return;
            _draft.SoundFile = chosen;
            status.Text = "";
            Refresh();
        }

        private static string AskWindows(string startIn)
        {
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "Choose a sound file";
                dialog.Filter = "Wav files (*.wav)|*.wav";
                // A missing Sounds folder is not given to the dialog, which then opens where it
                // chooses.
                if (System.IO.Directory.Exists(startIn)) dialog.InitialDirectory = startIn;
                return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.FileName : null;
            }
        }

        private void Try_Click(object sender, RoutedEventArgs e)
        {
            if (_draft == null) return;
            // Only verbose text to speech reads the full sample sentence; every other case passes
            // the word "Testing".
            string sample = _draft.SoundType == SoundType.TextToSpeech && _draft.VerboseTextToSpeech
                ? AlertActionTexts.SampleSpeech(_draft, _request.Kind, _request.WindowName)
                : "Testing";
            bool played;
            // A failure while playing is shown as nothing having played, so the card stays open
            // with a message rather than throwing out of a click.
            try
            {
                played = Play != null
                    ? Play(_draft, sample)
                    : _draft.PlaySoundNow(new List<string> { sample });
            }
            catch (Exception ex)
            {
                played = false;
                Debug.WriteLine("ActionsCardView.Try: " + ex);
            }
            status.Text = played ? "" : GuiEnvironment.MuteSounds
                ? "Muted: nothing played."
                : "Nothing played. Is the file there, and is the volume up?";
        }

        /// <summary>
        /// Hands the edited settings to the caller and closes the card; storing them is the
        /// caller's business.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_draft == null) return;
            // Applied goes before Closed, so the caller has the settings before it takes the card
            // away.
            Applied?.Invoke(_draft);
            Closed?.Invoke();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Closed?.Invoke();
        }
    }
}
