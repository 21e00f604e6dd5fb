using System;
using System.Collections.Generic;
using System.Drawing;
using System.Media;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProSpeechManager;
using CyleNia.XML;
using NAudio.Wave;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What a window does when alerts arrive: play a sound or speak the alerts, and pop the
    /// window up. The settings are saved in the window's ACTIONS element, edited by the Actions
    /// dialog (ShowDialog) with SoundConfig for the sound itself, and by the v2 Actions card.
    /// </summary>
    public class Actions : IActionsForOwner
    {
        private Form _owner;

        public Actions(Form owner)
        {
            _owner = owner;
        }

        public SoundType SoundType { get; set; } = SoundType.Beep;

        /// <summary>
        /// The wav file played for SoundType.Custom. Empty means the default sound.
        /// </summary>
        public string SoundFile { get; set; }

        /// <summary>
        /// 0 to 100.
        /// </summary>
        public int Volume { get; set; } = 75;

        /// <summary>
        /// 0 is all left, 100 all right, 50 centered.
        /// </summary>
        public int Balance { get; set; } = 50;

        public VoiceGender VoiceGender { get; set; } = VoiceGender.NotSet;

        /// <summary>
        /// True speaks the whole template; false speaks only the symbol.
        /// </summary>
        public bool VerboseTextToSpeech { get; set; }

        public bool PlaySound { get; set; }

        /// <summary>
        /// Pop the window up when alerts arrive.
        /// </summary>
        public bool ShowWindow { get; set; }

        /// <summary>
        /// The dialog does not offer ShowWindow, e.g. for a docked window. This belongs to the
        /// window, not to the settings: CopyFrom, Load and Save leave it alone.
        /// </summary>
        public bool HideShowAlert { get; set; }

        private bool _allowed = true;

        /// <summary>
        /// Whether the window may act on its alerts at all; a locked window (no access) does not.
        /// </summary>
        public void setAllowed(bool allowed)
        {
            _allowed = allowed;
        }

        /// <summary>
        /// The default sound file: the Sounds folder beside the program plus the DEFAULT_SOUND
        /// named in the SOUNDS settings, as SoundConfig picks it. Empty when none is named.
        /// </summary>
        public string GetDefaultSoundParameter()
        {
            string name = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOUNDS"), "DEFAULT_SOUND"), "TEXT", "");
            if (string.IsNullOrEmpty(name))
                return "";
            return System.IO.Path.Combine(System.IO.Path.Combine(Application.StartupPath, "Sounds"), name);
        }

        public void SetOwner(Form form)
        {
            _owner = form;
        }

        public bool InUse()
        {
            return PlaySound || ShowWindow;
        }

        public void CopyFrom(Actions source)
        {
            SoundType = source.SoundType;
            SoundFile = source.SoundFile;
            Volume = source.Volume;
            Balance = source.Balance;
            VoiceGender = source.VoiceGender;
            VerboseTextToSpeech = source.VerboseTextToSpeech;
            PlaySound = source.PlaySound;
            ShowWindow = source.ShowWindow;
        }

        /// <summary>
        /// The words said for one alert. Verbose fills the template's {NAME} tags from the rules;
        /// otherwise only the SYMBOL rule is said.
        /// </summary>
        public string GetTextToSpeak(string template, Dictionary<string, string> substitutionRules)
        {
            string symbol;
            if (!substitutionRules.TryGetValue("SYMBOL", out symbol))
                symbol = "";
            if (!VerboseTextToSpeech || String.IsNullOrEmpty(template))
                return symbol;
            string result = template;
            foreach (KeyValuePair<string, string> rule in substitutionRules)
                result = result.Replace("{" + rule.Key + "}", rule.Value ?? "");
            return result;
        }

        /// <summary>
        /// Does what the settings ask for a batch of alerts; symbols are the phrases to speak.
        /// </summary>
        public void Perform(List<string> symbols)
        {
            // A window that may not show its alerts (locked) makes no sound and stays put.
            if (!_allowed)
                return;
            if (PlaySound)
                PlaySoundNow(symbols);
            if (ShowWindow)
                BringOwnerForward();
        }

        /// <summary>
        /// Plays the chosen sound, or speaks the phrases. False when nothing could be played,
        /// e.g. while sounds are muted.
        /// </summary>
        public bool PlaySoundNow(List<string> phrases)
        {
            if (GuiEnvironment.MuteSounds)
                return false;
            try
            {
                switch (SoundType)
                {
                    case SoundType.TextToSpeech:
                        return Speak(phrases);
                    case SoundType.Asterisk:
                        SystemSounds.Asterisk.Play();
                        return true;
                    case SoundType.Exclamation:
                        SystemSounds.Exclamation.Play();
                        return true;
                    case SoundType.Stop:
                        SystemSounds.Hand.Play();
                        return true;
                    case SoundType.Question:
                        SystemSounds.Question.Play();
                        return true;
                    case SoundType.Custom:
                        if (!String.IsNullOrEmpty(SoundFile) && System.IO.File.Exists(SoundFile))
                        {
                            PlayFile(SoundFile, Volume, Balance);
                            return true;
                        }
                        SystemSounds.Beep.Play();
                        return true;
                    default:
                        SystemSounds.Beep.Play();
                        return true;
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Debug.WriteLine("Actions.PlaySoundNow: " + exception);
                return false;
            }
        }

        private bool Speak(List<string> phrases)
        {
            if (phrases == null || phrases.Count == 0)
                return false;
            string text = String.Join(". ", phrases);
            if (String.IsNullOrWhiteSpace(text))
                return false;
            VoiceRequest request = new VoiceRequest { Text = text, Gender = VoiceGender, Volume = Volume };
            if (!OneCoreVoice.Shared.TrySpeak(request, SpeakOldWay))
                SpeakOldWay(request);
            return true;
        }

        /// <summary>
        /// The framework's own voice, used when the OneCore voice cannot say the line.
        /// </summary>
        private static void SpeakOldWay(VoiceRequest request)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (System.Speech.Synthesis.SpeechSynthesizer synthesizer = new System.Speech.Synthesis.SpeechSynthesizer())
                    {
                        if (request.Gender == VoiceGender.Male)
                            synthesizer.SelectVoiceByHints(System.Speech.Synthesis.VoiceGender.Male);
                        else
                            synthesizer.SelectVoiceByHints(System.Speech.Synthesis.VoiceGender.Female);
                        synthesizer.Volume = Math.Max(0, Math.Min(100, request.Volume));
                        synthesizer.Speak(request.Text);
                    }
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Debug.WriteLine("Actions.SpeakOldWay: " + exception);
                }
            });
        }

        private static void PlayFile(string fileName, int volume, int balance)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (WaveFileReader reader = new WaveFileReader(fileName))
                    using (WaveChannel32 samples = new WaveChannel32(reader))
                    using (WaveOutEvent device = new WaveOutEvent())
                    using (ManualResetEventSlim finished = new ManualResetEventSlim(false))
                    {
                        samples.Volume = Math.Max(0, Math.Min(100, volume)) / 100.0f;
                        samples.Pan = (Math.Max(0, Math.Min(100, balance)) - 50) / 50.0f;
                        samples.PadWithZeroes = false;
                        device.PlaybackStopped += (s, e) => finished.Set();
                        device.Init(samples);
                        device.Play();
                        finished.Wait(reader.TotalTime + TimeSpan.FromSeconds(5));
                        device.Stop();
                    }
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Debug.WriteLine("Actions.PlayFile: " + exception);
                }
            });
        }

        private void BringOwnerForward()
        {
            Form owner = _owner;
            if (owner == null || owner.IsDisposed)
                return;
            MethodInvoker bring = delegate
            {
                if (owner.IsDisposed)
                    return;
                if (!owner.Visible)
                    owner.Show();
                if (owner.WindowState == FormWindowState.Minimized)
                    owner.WindowState = FormWindowState.Normal;
                owner.BringToFront();
            };
            if (owner.InvokeRequired)
                owner.BeginInvoke(bring);
            else
                bring();
        }

        /// <summary>
        /// Reads the ACTIONS element of a window's saved description. A missing element leaves
        /// the defaults.
        /// </summary>
        public void Load(XmlNode source)
        {
            CopyFrom(new Actions(_owner));
            XmlNode actions = source == null ? null : source.SelectSingleNode("ACTIONS");
            if (actions == null)
                return;
            PlaySound = XmlHelper.Property(actions, "PLAY_SOUND", false);
            ShowWindow = XmlHelper.Property(actions, "SHOW_WINDOW", false);
            Volume = XmlHelper.Property(actions, "VOLUME", 75);
            Balance = XmlHelper.Property(actions, "BALANCE", 50);
            SoundFile = XmlHelper.Property(actions, "SOUND_FILE", "");
            VerboseTextToSpeech = XmlHelper.Property(actions, "VERBOSE_TEXT_TO_SPEECH", false);
            SoundType soundType;
            if (Enum.TryParse(XmlHelper.Property(actions, "SOUND_TYPE", "Beep"), out soundType))
                SoundType = soundType;
            VoiceGender gender;
            if (Enum.TryParse(XmlHelper.Property(actions, "VOICE_GENDER", "NotSet"), out gender))
                VoiceGender = gender;
        }

        /// <summary>
        /// Writes the settings as the ACTIONS element of a window's description, replacing an
        /// earlier one.
        /// </summary>
        public void Save(XmlNode destination)
        {
            XmlNode old = destination.SelectSingleNode("ACTIONS");
            if (old != null)
                destination.RemoveChild(old);
            XmlElement actions = XmlHelper.NewNode(destination, "ACTIONS");
            XmlHelper.SetProperty(actions, "PLAY_SOUND", PlaySound);
            XmlHelper.SetProperty(actions, "SHOW_WINDOW", ShowWindow);
            XmlHelper.SetProperty(actions, "VOLUME", Volume);
            XmlHelper.SetProperty(actions, "BALANCE", Balance);
            XmlHelper.SetProperty(actions, "SOUND_TYPE", SoundType.ToString());
            XmlHelper.SetProperty(actions, "SOUND_FILE", SoundFile ?? "");
            XmlHelper.SetProperty(actions, "VOICE_GENDER", VoiceGender.ToString());
            XmlHelper.SetProperty(actions, "VERBOSE_TEXT_TO_SPEECH", VerboseTextToSpeech);
        }

        /// <summary>
        /// The classic Actions dialog: play a sound (set up in SoundConfig) and pop the window
        /// up. Cancel puts the settings back as they were.
        /// </summary>
        public void ShowDialog()
        {
            Actions before = new Actions(_owner);
            before.CopyFrom(this);
            using (Form dialog = new Form())
            {
                dialog.Text = "Actions";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = new Size(300, 130);
                CheckBox playSound = new CheckBox { Text = "Play a sound", Checked = PlaySound, Location = new Point(12, 12), AutoSize = true };
                Button soundSettings = new Button { Text = "Sound...", Location = new Point(200, 8), Size = new Size(88, 25), Enabled = PlaySound };
                CheckBox showWindow = new CheckBox { Text = "Show the window", Checked = ShowWindow, Location = new Point(12, 44), AutoSize = true, Visible = !HideShowAlert };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(120, 92), Size = new Size(80, 25) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(208, 92), Size = new Size(80, 25) };
                playSound.CheckedChanged += delegate { soundSettings.Enabled = playSound.Checked; };
                soundSettings.Click += delegate
                {
                    using (SoundConfig soundConfig = new SoundConfig(this))
                        soundConfig.ShowDialog(dialog);
                };
                dialog.Controls.AddRange(new Control[] { playSound, soundSettings, showWindow, ok, cancel });
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(_owner) == DialogResult.OK)
                {
                    PlaySound = playSound.Checked;
                    if (!HideShowAlert)
                        ShowWindow = showWindow.Checked;
                }
                else
                {
                    CopyFrom(before);
                }
            }
        }
    }
}
