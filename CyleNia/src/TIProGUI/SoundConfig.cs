/*
 * Edits a caller-owned Actions object in a sound-setup dialog and rolls it back on Cancel. The
 * constructor snapshots that object, reads localized captions and feature flags from the SOUNDS
 * section of GuiEnvironment.XmlConfig, and then pushes the settings into the controls. After that,
 * each control handler writes straight into the same object, so OK only closes the form while
 * Cancel copies the snapshot back. The sound-type radio buttons sit in two different group boxes,
 * so one shared handler keeps them exclusive, enables the matching custom-sound controls and maps
 * the checked button to a SoundType.
 */
namespace CyleNia.TIProGUI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using CyleNia.TIProGUI;
    using CyleNia.TIProSpeechManager;
    using CyleNia.XML;

    /// <summary>
    /// This form is used for sound configuration.
    /// </summary>
    public class SoundConfig : System.Windows.Forms.Form, ICultureListener
    {
        /// <summary>
        /// This is the caller's object, and the controls change it as the user edits.
        /// </summary>
        private CyleNia.TIProGUI.Actions _currentSettings;
        /// <summary>
        /// Copy of the settings as they were on entry. It is used only by Cancel.
        /// </summary>
        private CyleNia.TIProGUI.Actions _restoreSettings;
        /// <summary>
        /// Holds designer-created components so that Dispose can release them together.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnSelectSound;
        private System.Windows.Forms.Button btnPlay;
        private System.Windows.Forms.TextBox txtSoundFile;
        private System.Windows.Forms.TrackBar trackVolume;
        private System.Windows.Forms.Label lblVolume;
        private System.Windows.Forms.Label lblBalance;
        private System.Windows.Forms.TrackBar trackBalance;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.PictureBox pictureBox2;
        private System.Windows.Forms.RadioButton radioButtonAsterisk;
        private System.Windows.Forms.GroupBox groupBoxBuiltInSounds;
        private System.Windows.Forms.RadioButton radioButtonHand;
        private System.Windows.Forms.RadioButton radioButtonExclamation;
        private System.Windows.Forms.RadioButton radioButtonBeep;
        private System.Windows.Forms.GroupBox groupBoxCustomSound;
        private System.Windows.Forms.RadioButton radioButtonCustomSound;
        private System.Windows.Forms.RadioButton radioButtonTextToSpeech;
        private System.Windows.Forms.CheckBox checkBoxTTSVerbose;
        private System.Windows.Forms.ComboBox comboBoxVoiceGender;
        /// <summary>
        /// PHRASES nodes under SOUNDS. CultureChanged reads captions and the TEXTTOSPEECH and
        /// CUSTOMSOUNDS enable flags from them.
        /// </summary>
        private System.Collections.Generic.List<System.Xml.XmlNode> _phrases;
        /// <summary>
        /// The SOUNDS nodes themselves. DEFAULT_SOUND gives the default file name, and DEFAULT
        /// gives the localized caption shown in its place.
        /// </summary>
        private System.Collections.Generic.List<System.Xml.XmlNode> _defaultSound;
        /// <summary>
        /// The folder the file dialog opens in and the base for _defaultSoundFile.
        /// </summary>
        private string _soundDirectory;
        private string _defaultSoundFile;

        /// <summary>
        /// Created only after the controls exist and the settings are loaded, because it works on
        /// this form.
        /// </summary>
        private FontManager _fontManager;
        /// <summary>
        /// The same size is used both by the designer font and by FontManager.
        /// </summary>
        private const float DEFAULT_FONT_SIZE = 9.75f;

        /// <summary>
        /// Reads and writes the track bar, not the settings object. Values outside 0..100 throw.
        /// </summary>
        public int SoundVolume 
        {
            get { return trackVolume.Value; }
            set { trackVolume.Value = value; }
        }

        /// <summary>
        /// Both flags start true and are overwritten by every CultureChanged call from the
        /// configuration.
        /// </summary>
        private bool _textToSpeechEnabled = true;
        private bool _customSoundsEnabled = true;

        /// <param name="actions">
        /// This defines the way that the user has currently asked sounds to be.  This
        /// object will be altered as the user manipulates the controls on this form.
        /// If the user clicks Cancel then the original settings are copied back.
        /// </param>
        public SoundConfig(CyleNia.TIProGUI.Actions actions)
        {
            // The reference is kept rather than copied, so every edit made on this form reaches
            // the caller at once.
            this._currentSettings = actions;
            // Snapshot taken before the constructor or CultureChanged can force SoundType to Beep,
            // so Cancel brings back the caller's exact earlier type.
            this._restoreSettings = new Actions(null);
            this._restoreSettings.CopyFrom(this._currentSettings);
            // PHRASES is looked up inside the SOUNDS nodes, not at the top level of the
            // configuration.
            this._phrases = CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(GuiEnvironment.XmlConfig, "SOUNDS"), "PHRASES");
            this._defaultSound = CyleNia.XML.XmlHelper.Node(GuiEnvironment.XmlConfig, "SOUNDS");
            // With a startup path of C:\App, the folder is C:\App\Sounds. The default file is that
            // folder plus the TEXT of DEFAULT_SOUND.
            this._soundDirectory = System.Windows.Forms.Application.StartupPath + "\\Sounds";
            this._defaultSoundFile = System.IO.Path.Combine(_soundDirectory, CyleNia.XML.XmlHelper.Property(CyleNia.XML.XmlHelper.Node(_defaultSound, "DEFAULT_SOUND"), "TEXT", ""));

            // Creates the controls and wires their events, so it must come before any step below
            // that touches a control.
            this.InitializeComponent();
            this.Icon = GuiEnvironment.Icon;
            // Any type other than TextToSpeech with a null or empty SoundFile becomes Beep,
            // including Asterisk, Exclamation and Stop.
            if (_currentSettings.SoundType != SoundType.TextToSpeech && String.IsNullOrEmpty(_currentSettings.SoundFile))
            {
                this._currentSettings.SoundType = SoundType.Beep;
            }
            // Must run before RestoreSettings: it can downgrade SoundType when a feature is
            // disabled, and RestoreSettings then checks the radio button for the final type. It
            // also puts the "<default>" caption into txtSoundFile, which RestoreSettings then
            // overwrites with the real file name.
            CultureChanged();
            RestoreSettings();               
            // Uses the same size constant as the designer font, so the starting font and the
            // managed font agree.
            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);
            _fontManager.selectTheFont();
        }

        /// <summary>
        /// This method should be used whenever the physical state of the check boxes on
        /// this form may need to change.  It's used whenever the settings are restored.
        /// 
        /// This does not enforce the exclusions on these radio buttons.  Those exclusions
        /// are enforced as a separate thing.
        /// </summary>
        private void CheckRadioButtonFromSettings()
        {
            // The tests are checked in order and the first match wins, so only one button is set
            // by this method.
            if (SoundType.Asterisk == _currentSettings.SoundType)
            {
                radioButtonAsterisk.Checked = true;
            }
            else if (SoundType.Beep == _currentSettings.SoundType)
            {
                radioButtonBeep.Checked = true;
            }
            else if (SoundType.Exclamation == _currentSettings.SoundType)
            {
                radioButtonExclamation.Checked = true;
            }
            else if (SoundType.Stop == _currentSettings.SoundType)
            {
                // SoundType.Stop is shown by the button named radioButtonHand, whose caption reads
                // "Stop".
                radioButtonHand.Checked = true;
            }
            else if (SoundType.TextToSpeech == _currentSettings.SoundType)
            {
                // Checking a button raises radioButtonSound_CheckedChanged, which sets the enabled
                // state of the custom-sound fields.
                radioButtonTextToSpeech.Checked = true;                    
            }
            else
            {
                // Custom and any other SoundType value end up here.
                radioButtonCustomSound.Checked = true;
            }
        }

        /// <summary>
        /// Public so it can be called again after the culture changes. It re-reads every caption,
        /// re-reads both enable flags and can lower SoundType to Beep.
        /// </summary>
        public void CultureChanged()
        {
            // "***" is shown when a phrase is missing from the configuration.
            Text = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "WINDOW_TITLE"), "TEXT", "***");
            btnSelectSound.Text = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "SELECT_SOUND"), "TEXT", "***");
            btnPlay.Text = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "PLAY"), "TEXT", "***");
            groupBoxCustomSound.Text = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "FILE_NAME"), "TEXT", "***");
            lblBalance.Text = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "BALANCE"), "TEXT", "***");
            lblVolume.Text = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "VOLUME"), "TEXT", "***");
            btnOK.Text = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "OK"), "TEXT", "***");
            btnCancel.Text = CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_phrases, "CANCEL"), "TEXT", "***");
            // The caption is wrapped in angle brackets, so a DEFAULT TEXT of Default shows as
            // "<Default>".
            this.txtSoundFile.Text = "<" + CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_defaultSound, "DEFAULT"), "TEXT", "***") + ">";

            // A missing ENABLED node counts as enabled.
            _textToSpeechEnabled = XmlHelper.Property(XmlHelper.Node(_phrases, "TEXTTOSPEECH"), "ENABLED", true);
            _customSoundsEnabled = XmlHelper.Property(XmlHelper.Node(_phrases, "CUSTOMSOUNDS"), "ENABLED", true);
            if (_textToSpeechEnabled == true)
            {
                this.radioButtonTextToSpeech.Visible = true;
            }
            else
            {
                this.radioButtonTextToSpeech.Visible = false;
                // The radio button is hidden, so a TextToSpeech selection cannot stay and falls
                // back to Beep.
                if (_currentSettings.SoundType == SoundType.TextToSpeech)
                {
                    _currentSettings.SoundType = SoundType.Beep;
                }
            }
            // Hiding the group box also hides the Custom radio button, file box and both track
            // bars inside it, so a Custom selection falls back to Beep just as TextToSpeech does
            // above.
            if (_customSoundsEnabled == true)
            {
                this.groupBoxCustomSound.Visible = true;
            }
            else
            {
                this.groupBoxCustomSound.Visible = false;
                if (_currentSettings.SoundType == SoundType.Custom)
                {
                    _currentSettings.SoundType = SoundType.Beep;
                }
            }
        }

        private void btnSelectSound_Click(object sender, System.EventArgs e)
        {
            // The dialog title and filter are fixed strings and are not taken from the phrase
            // table.
            openFileDialog1.Title = "Open";
            openFileDialog1.Filter = "Wav Files(*.wav)|*.wav";
            openFileDialog1.InitialDirectory = _soundDirectory;

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                // Reached only when the user confirms a file. Cancelling the file dialog keeps the
                // previous SoundFile.
                this.txtSoundFile.Text = this.openFileDialog1.FileName;
                // Stores the full path returned by the dialog. SoundType is not changed here, and
                // the custom radio button stays as it is.
                _currentSettings.SoundFile = this.txtSoundFile.Text;
            }
        }

        private void btnPlay_Click(object sender, System.EventArgs e)
        {
            // Plays through the live settings object, so the test uses the current unsaved
            // choices.
            List<string> AlertString = new List<string>();
            // The play call receives a list holding one test phrase.
            AlertString.Add("Testing");
            _currentSettings.PlaySoundNow(AlertString);
        }

        /// <summary>
        /// Stores the real default path in the settings but shows only the localized caption, so
        /// the text box and SoundFile differ on purpose.
        /// </summary>
        private void chooseDefaultSound()
        {
            _currentSettings.SoundFile = _defaultSoundFile;
            this.txtSoundFile.Text = "<" + CyleNia.XML.XmlHelper.PropertyForCulture(CyleNia.XML.XmlHelper.Node(_defaultSound, "DEFAULT"), "TEXT", "***") + ">";
        }

        private void btnOK_Click(object sender, System.EventArgs e)
        {
            // Setting DialogResult closes a modal form. Nothing needs to be copied, because
            // _currentSettings already holds every change.
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Cancel itself sets no DialogResult.
        /// </summary>
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            // The settings object is edited live by every control, so Cancel copies the snapshot
            // back over it.
            _currentSettings.CopyFrom(_restoreSettings);
            // The rollback happens before Hide. Hiding raises VisibleChanged, but Visible is false
            // then, so the default file is not written over the restored value.
            this.Hide();
        }

        /// <summary>
        /// Pushes every value of _currentSettings into the controls. Several of these assignments
        /// raise change handlers that write the same value back into the settings.
        /// </summary>
        public void RestoreSettings()
        {
            // A null file shows an empty box. VisibleChanged may then put in the default file.
            if (_currentSettings.SoundFile == null)
            {
                txtSoundFile.Text = "";
            }
            else
            {
                txtSoundFile.Text = _currentSettings.SoundFile;
            }
            // TrackBar.Value throws ArgumentOutOfRangeException outside 0..100. For example, a
            // stored Volume of 150 shows as 75, while the settings keep 150 until the user moves
            // the bar.
            try
            {
                // Make sure we don't get an illegal value in case we try to load an old configuration file.
                trackVolume.Value = _currentSettings.Volume;
            }
            catch
            {
                trackVolume.Value = 75;
            }

            try
            {
                // Make sure we don't get an illegal value in case we try to load an old configuration file.
                trackBalance.Value = _currentSettings.Balance;
            }
            catch
            {
                // 50 is the middle of the 0..100 range.
                trackBalance.Value = 50;
            }

            // Setting Checked raises checkBoxTTSVerbose_CheckedChanged only when the value
            // changes, and that handler writes the same value back.
            checkBoxTTSVerbose.Checked = _currentSettings.VerboseTextToSpeech;
            // Setting SelectedItem raises SelectedIndexChanged, which parses the text back into
            // VoiceGender. The combo items must therefore spell the enum names exactly.
            comboBoxVoiceGender.SelectedItem = _currentSettings.VoiceGender.ToString();

            // Runs last, so the radio handler enables the right controls only after the file,
            // volume and balance are already loaded.
            CheckRadioButtonFromSettings();
        }

        /// <summary>
        /// The check on Visible matters because hiding the form raises this event too.
        /// </summary>
        private void SoundConfig_VisibleChanged(object sender, System.EventArgs e)
        {
            // Runs each time the form is shown. An empty SoundFile is replaced by the default file
            // from the Sounds folder, and the box shows the localized "<default>" caption instead
            // of the path.
            if (Visible  && string.IsNullOrEmpty(_currentSettings.SoundFile))
            {
                chooseDefaultSound();
            }
        }

        private void trackBalance_Scroll(object sender, EventArgs e)
        {
            // Scroll is raised only by user movement, not when RestoreSettings sets Value, so
            // loading the dialog never writes back here.
            _currentSettings.Balance = trackBalance.Value;
        }

        /// <summary>
        /// Raised only by user movement, like the balance bar. Values always stay within 0..100.
        /// </summary>
        private void trackVolume_Scroll(object sender, EventArgs e)
        {
            _currentSettings.Volume = trackVolume.Value;
        }

        /// <summary>
        /// This is the reverse of CheckRadioButtonFromSettings. When none of the five named buttons
        /// is checked, the result is Custom, even if the Custom button is unchecked too.
        /// </summary>
        private void UpdateSoundTypeSetting()
        {
            if (radioButtonAsterisk.Checked)
            {
                _currentSettings.SoundType = SoundType.Asterisk;
            }
            else if (this.radioButtonBeep.Checked)
            {
                _currentSettings.SoundType = SoundType.Beep;
            }
            else if (this.radioButtonExclamation.Checked)
            {
                _currentSettings.SoundType = SoundType.Exclamation;
            }
            else if (this.radioButtonHand.Checked)
            {
                _currentSettings.SoundType = SoundType.Stop;
            }
            else if (this.radioButtonTextToSpeech.Checked)
            {
                _currentSettings.SoundType = SoundType.TextToSpeech;
            }
            else
            {
                _currentSettings.SoundType = SoundType.Custom;
            }
        }

        /// <summary>
        /// Windows Forms makes radio buttons exclusive only inside one container, and Custom sits
        /// in another group box from the five built-in ones, so exclusion is done by hand here.
        /// </summary>
        private void radioButtonSound_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton clickedButton = (RadioButton)sender;
            // All six radio buttons share this handler, and each one that gets unchecked raises it
            // too. Only the newly checked button updates the settings.
            if (clickedButton.Checked)
            {
                // If one radio button in a set gets checked, all the others in the same set must be unchecked
                foreach (RadioButton rb in groupBoxBuiltInSounds.Controls.OfType<RadioButton>().ToList())
                {
                    if (rb != clickedButton)
                    {
                        rb.Checked = false;
                    }
                }
                // If clicked button is not Customsound - unchecked
                if (clickedButton != radioButtonCustomSound)
                {
                    // The loop covers only groupBoxBuiltInSounds, so the Custom button in the
                    // other box must be cleared separately.
                    radioButtonCustomSound.Checked = false;
                }
                // The enabled state is set first and SoundType second. Both read only the Checked
                // flags, which are final by this point.
                EnableDisableCustomSoundFields();
                UpdateSoundTypeSetting();
            }
        }

        /// <summary>
        /// Custom enables the file button, volume and balance. TextToSpeech enables only volume.
        /// Every other type disables all three. The Verbose box and the voice combo are never
        /// changed here.
        /// </summary>
        private void EnableDisableCustomSoundFields()
        {
            if (this.radioButtonCustomSound.Checked)
            {
                this.btnSelectSound.Enabled = true;
                this.trackVolume.Enabled = true;
                this.trackBalance.Enabled = true;
            }
            else if (this.radioButtonTextToSpeech.Checked)
            {
                this.btnSelectSound.Enabled = false;
                this.trackVolume.Enabled = true;
                this.trackBalance.Enabled = false;
            }
            else
            {
                this.btnSelectSound.Enabled = false;
                this.trackVolume.Enabled = false;
                this.trackBalance.Enabled = false;
            }
        }

        /// <summary>
        /// Writes straight into the settings, so Cancel's CopyFrom is the only undo.
        /// </summary>
        private void checkBoxTTSVerbose_CheckedChanged(object sender, EventArgs e)
        {
            _currentSettings.VerboseTextToSpeech = checkBoxTTSVerbose.Checked;
        }

        private void comboBoxVoiceGender_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The combo holds "Female" and "Male", which are parsed by name into VoiceGender.
            _currentSettings.VoiceGender = (CyleNia.TIProSpeechManager.VoiceGender)Enum.Parse(typeof(CyleNia.TIProSpeechManager.VoiceGender), comboBoxVoiceGender.SelectedItem.ToString());
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">
        /// true if managed resources should be disposed; otherwise, false.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only when disposing is true. The base class always
            // runs last.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SoundConfig));
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnSelectSound = new System.Windows.Forms.Button();
            this.btnPlay = new System.Windows.Forms.Button();
            this.txtSoundFile = new System.Windows.Forms.TextBox();
            this.trackVolume = new System.Windows.Forms.TrackBar();
            this.lblVolume = new System.Windows.Forms.Label();
            this.lblBalance = new System.Windows.Forms.Label();
            this.trackBalance = new System.Windows.Forms.TrackBar();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.radioButtonAsterisk = new System.Windows.Forms.RadioButton();
            this.groupBoxBuiltInSounds = new System.Windows.Forms.GroupBox();
            this.comboBoxVoiceGender = new System.Windows.Forms.ComboBox();
            this.checkBoxTTSVerbose = new System.Windows.Forms.CheckBox();
            this.radioButtonTextToSpeech = new System.Windows.Forms.RadioButton();
            this.radioButtonHand = new System.Windows.Forms.RadioButton();
            this.radioButtonExclamation = new System.Windows.Forms.RadioButton();
            this.radioButtonBeep = new System.Windows.Forms.RadioButton();
            this.groupBoxCustomSound = new System.Windows.Forms.GroupBox();
            this.radioButtonCustomSound = new System.Windows.Forms.RadioButton();
            ((System.ComponentModel.ISupportInitialize)(this.trackVolume)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBalance)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.groupBoxBuiltInSounds.SuspendLayout();
            this.groupBoxCustomSound.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnOK.AutoSize = true;
            this.btnOK.Location = new System.Drawing.Point(188, 359);
            this.btnOK.Margin = new System.Windows.Forms.Padding(4);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(111, 26);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnCancel.AutoSize = true;
            this.btnCancel.Location = new System.Drawing.Point(314, 359);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(129, 26);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnSelectSound
            // 
            this.btnSelectSound.Enabled = false;
            this.btnSelectSound.Location = new System.Drawing.Point(312, 50);
            this.btnSelectSound.Margin = new System.Windows.Forms.Padding(4);
            this.btnSelectSound.Name = "btnSelectSound";
            this.btnSelectSound.Size = new System.Drawing.Size(110, 26);
            this.btnSelectSound.TabIndex = 2;
            this.btnSelectSound.Text = "Select Sound";
            this.btnSelectSound.UseVisualStyleBackColor = true;
            this.btnSelectSound.Click += new System.EventHandler(this.btnSelectSound_Click);
            // 
            // btnPlay
            // 
            this.btnPlay.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.btnPlay.AutoSize = true;
            this.btnPlay.Location = new System.Drawing.Point(13, 359);
            this.btnPlay.Margin = new System.Windows.Forms.Padding(4);
            this.btnPlay.Name = "btnPlay";
            this.btnPlay.Size = new System.Drawing.Size(105, 26);
            this.btnPlay.TabIndex = 3;
            this.btnPlay.Text = "Play";
            this.btnPlay.UseVisualStyleBackColor = true;
            this.btnPlay.Click += new System.EventHandler(this.btnPlay_Click);
            // 
            // txtSoundFile
            // 
            this.txtSoundFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtSoundFile.Location = new System.Drawing.Point(6, 52);
            this.txtSoundFile.Margin = new System.Windows.Forms.Padding(4);
            this.txtSoundFile.Name = "txtSoundFile";
            this.txtSoundFile.ReadOnly = true;
            this.txtSoundFile.Size = new System.Drawing.Size(298, 22);
            this.txtSoundFile.TabIndex = 4;
            this.txtSoundFile.Text = "<Default>";
            // 
            // trackVolume
            // 
            this.trackVolume.Enabled = false;
            this.trackVolume.Location = new System.Drawing.Point(232, 114);
            this.trackVolume.Margin = new System.Windows.Forms.Padding(4);
            this.trackVolume.Maximum = 100;
            this.trackVolume.Name = "trackVolume";
            this.trackVolume.Size = new System.Drawing.Size(164, 45);
            this.trackVolume.TabIndex = 6;
            this.trackVolume.TickFrequency = 25;
            this.trackVolume.Scroll += new System.EventHandler(this.trackVolume_Scroll);
            // 
            // lblVolume
            // 
            this.lblVolume.AutoSize = true;
            this.lblVolume.Location = new System.Drawing.Point(229, 94);
            this.lblVolume.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblVolume.Name = "lblVolume";
            this.lblVolume.Size = new System.Drawing.Size(57, 16);
            this.lblVolume.TabIndex = 7;
            this.lblVolume.Text = "Volume:";
            // 
            // lblBalance
            // 
            this.lblBalance.AutoSize = true;
            this.lblBalance.Location = new System.Drawing.Point(43, 94);
            this.lblBalance.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblBalance.Name = "lblBalance";
            this.lblBalance.Size = new System.Drawing.Size(61, 16);
            this.lblBalance.TabIndex = 8;
            this.lblBalance.Text = "Balance:";
            // 
            // trackBalance
            // 
            this.trackBalance.Enabled = false;
            this.trackBalance.Location = new System.Drawing.Point(40, 114);
            this.trackBalance.Margin = new System.Windows.Forms.Padding(4);
            this.trackBalance.Maximum = 100;
            this.trackBalance.Name = "trackBalance";
            this.trackBalance.Size = new System.Drawing.Size(112, 45);
            this.trackBalance.TabIndex = 9;
            this.trackBalance.TickFrequency = 25;
            this.trackBalance.Scroll += new System.EventHandler(this.trackBalance_Scroll);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(160, 114);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(27, 25);
            this.pictureBox1.TabIndex = 10;
            this.pictureBox1.TabStop = false;
            // 
            // pictureBox2
            // 
            this.pictureBox2.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox2.Image")));
            this.pictureBox2.Location = new System.Drawing.Point(10, 114);
            this.pictureBox2.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new System.Drawing.Size(27, 25);
            this.pictureBox2.TabIndex = 11;
            this.pictureBox2.TabStop = false;
            // 
            // radioButtonAsterisk
            // 
            this.radioButtonAsterisk.AutoSize = true;
            this.radioButtonAsterisk.Location = new System.Drawing.Point(6, 22);
            this.radioButtonAsterisk.Name = "radioButtonAsterisk";
            this.radioButtonAsterisk.Size = new System.Drawing.Size(74, 20);
            this.radioButtonAsterisk.TabIndex = 12;
            this.radioButtonAsterisk.TabStop = true;
            this.radioButtonAsterisk.Text = "Asterisk";
            this.radioButtonAsterisk.UseVisualStyleBackColor = true;
            this.radioButtonAsterisk.CheckedChanged += new System.EventHandler(this.radioButtonSound_CheckedChanged);
            // 
            // groupBoxBuiltInSounds
            // 
            this.groupBoxBuiltInSounds.Controls.Add(this.comboBoxVoiceGender);
            this.groupBoxBuiltInSounds.Controls.Add(this.checkBoxTTSVerbose);
            this.groupBoxBuiltInSounds.Controls.Add(this.radioButtonTextToSpeech);
            this.groupBoxBuiltInSounds.Controls.Add(this.radioButtonHand);
            this.groupBoxBuiltInSounds.Controls.Add(this.radioButtonExclamation);
            this.groupBoxBuiltInSounds.Controls.Add(this.radioButtonBeep);
            this.groupBoxBuiltInSounds.Controls.Add(this.radioButtonAsterisk);
            this.groupBoxBuiltInSounds.Location = new System.Drawing.Point(12, 12);
            this.groupBoxBuiltInSounds.Name = "groupBoxBuiltInSounds";
            this.groupBoxBuiltInSounds.Size = new System.Drawing.Size(430, 159);
            this.groupBoxBuiltInSounds.TabIndex = 13;
            this.groupBoxBuiltInSounds.TabStop = false;
            this.groupBoxBuiltInSounds.Text = "System Sounds";
            // 
            // comboBoxVoiceGender
            // 
            this.comboBoxVoiceGender.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxVoiceGender.FormattingEnabled = true;
            this.comboBoxVoiceGender.Items.AddRange(new object[] {
            "Female",
            "Male"});
            this.comboBoxVoiceGender.Location = new System.Drawing.Point(219, 124);
            this.comboBoxVoiceGender.Name = "comboBoxVoiceGender";
            this.comboBoxVoiceGender.Size = new System.Drawing.Size(85, 24);
            this.comboBoxVoiceGender.TabIndex = 19;
            this.comboBoxVoiceGender.SelectedIndexChanged += new System.EventHandler(this.comboBoxVoiceGender_SelectedIndexChanged);
            // 
            // checkBoxTTSVerbose
            // 
            this.checkBoxTTSVerbose.AutoSize = true;
            this.checkBoxTTSVerbose.Location = new System.Drawing.Point(134, 126);
            this.checkBoxTTSVerbose.Name = "checkBoxTTSVerbose";
            this.checkBoxTTSVerbose.Size = new System.Drawing.Size(79, 20);
            this.checkBoxTTSVerbose.TabIndex = 18;
            this.checkBoxTTSVerbose.Text = "Verbose";
            this.checkBoxTTSVerbose.UseVisualStyleBackColor = true;
            this.checkBoxTTSVerbose.CheckedChanged += new System.EventHandler(this.checkBoxTTSVerbose_CheckedChanged);
            // 
            // radioButtonTextToSpeech
            // 
            this.radioButtonTextToSpeech.AutoSize = true;
            this.radioButtonTextToSpeech.Location = new System.Drawing.Point(6, 126);
            this.radioButtonTextToSpeech.Name = "radioButtonTextToSpeech";
            this.radioButtonTextToSpeech.Size = new System.Drawing.Size(122, 20);
            this.radioButtonTextToSpeech.TabIndex = 17;
            this.radioButtonTextToSpeech.TabStop = true;
            this.radioButtonTextToSpeech.Text = "Text To Speech";
            this.radioButtonTextToSpeech.UseVisualStyleBackColor = true;
            this.radioButtonTextToSpeech.CheckedChanged += new System.EventHandler(this.radioButtonSound_CheckedChanged);
            // 
            // radioButtonHand
            // 
            this.radioButtonHand.AutoSize = true;
            this.radioButtonHand.Location = new System.Drawing.Point(6, 100);
            this.radioButtonHand.Name = "radioButtonHand";
            this.radioButtonHand.Size = new System.Drawing.Size(54, 20);
            this.radioButtonHand.TabIndex = 15;
            this.radioButtonHand.TabStop = true;
            this.radioButtonHand.Text = "Stop";
            this.radioButtonHand.UseVisualStyleBackColor = true;
            this.radioButtonHand.CheckedChanged += new System.EventHandler(this.radioButtonSound_CheckedChanged);
            // 
            // radioButtonExclamation
            // 
            this.radioButtonExclamation.AutoSize = true;
            this.radioButtonExclamation.Location = new System.Drawing.Point(6, 74);
            this.radioButtonExclamation.Name = "radioButtonExclamation";
            this.radioButtonExclamation.Size = new System.Drawing.Size(99, 20);
            this.radioButtonExclamation.TabIndex = 14;
            this.radioButtonExclamation.TabStop = true;
            this.radioButtonExclamation.Text = "Exclamation";
            this.radioButtonExclamation.UseVisualStyleBackColor = true;
            this.radioButtonExclamation.CheckedChanged += new System.EventHandler(this.radioButtonSound_CheckedChanged);
            // 
            // radioButtonBeep
            // 
            this.radioButtonBeep.AutoSize = true;
            this.radioButtonBeep.Location = new System.Drawing.Point(6, 48);
            this.radioButtonBeep.Name = "radioButtonBeep";
            this.radioButtonBeep.Size = new System.Drawing.Size(59, 20);
            this.radioButtonBeep.TabIndex = 13;
            this.radioButtonBeep.TabStop = true;
            this.radioButtonBeep.Text = "Beep";
            this.radioButtonBeep.UseVisualStyleBackColor = true;
            this.radioButtonBeep.CheckedChanged += new System.EventHandler(this.radioButtonSound_CheckedChanged);
            // 
            // groupBoxCustomSound
            // 
            this.groupBoxCustomSound.Controls.Add(this.radioButtonCustomSound);
            this.groupBoxCustomSound.Controls.Add(this.btnSelectSound);
            this.groupBoxCustomSound.Controls.Add(this.pictureBox2);
            this.groupBoxCustomSound.Controls.Add(this.txtSoundFile);
            this.groupBoxCustomSound.Controls.Add(this.pictureBox1);
            this.groupBoxCustomSound.Controls.Add(this.trackVolume);
            this.groupBoxCustomSound.Controls.Add(this.trackBalance);
            this.groupBoxCustomSound.Controls.Add(this.lblVolume);
            this.groupBoxCustomSound.Controls.Add(this.lblBalance);
            this.groupBoxCustomSound.Location = new System.Drawing.Point(12, 177);
            this.groupBoxCustomSound.Name = "groupBoxCustomSound";
            this.groupBoxCustomSound.Size = new System.Drawing.Size(430, 174);
            this.groupBoxCustomSound.TabIndex = 14;
            this.groupBoxCustomSound.TabStop = false;
            this.groupBoxCustomSound.Text = "Custom Sound";
            // 
            // radioButtonCustomSound
            // 
            this.radioButtonCustomSound.AutoSize = true;
            this.radioButtonCustomSound.Location = new System.Drawing.Point(6, 21);
            this.radioButtonCustomSound.Name = "radioButtonCustomSound";
            this.radioButtonCustomSound.Size = new System.Drawing.Size(141, 20);
            this.radioButtonCustomSound.TabIndex = 13;
            this.radioButtonCustomSound.TabStop = true;
            this.radioButtonCustomSound.Text = "Use Custom Sound";
            this.radioButtonCustomSound.UseVisualStyleBackColor = true;
            this.radioButtonCustomSound.CheckedChanged += new System.EventHandler(this.radioButtonSound_CheckedChanged);
            // 
            // SoundConfig
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(456, 398);
            this.Controls.Add(this.groupBoxCustomSound);
            this.Controls.Add(this.groupBoxBuiltInSounds);
            this.Controls.Add(this.btnPlay);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", DEFAULT_FONT_SIZE, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SoundConfig";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Sound Setup";
            this.VisibleChanged += new System.EventHandler(this.SoundConfig_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.trackVolume)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBalance)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
            this.groupBoxBuiltInSounds.ResumeLayout(false);
            this.groupBoxBuiltInSounds.PerformLayout();
            this.groupBoxCustomSound.ResumeLayout(false);
            this.groupBoxCustomSound.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
