/*
 * Lets the user pick one race setup from GlobalDataSettings.RaceSetups, shown as named icons, and
 * hands its cloud link back to the caller. Selecting an item stores that setup's link. Launch or a
 * double-click then closes the dialog with OK, and the caller reads CloudLink. Each time the form
 * is activated, items that were shown without an icon get another try at one.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public class RaceLauncherForm : Form
    {
        private readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// Empty until an item is selected; btnLaunch_Click treats an empty value as no choice.
        /// </summary>
        private string _cloudLink = "";

        private IContainer components;
        private ListView lstConfigurations;
        private ImageList largeImageList;
        private Button btnLaunch;

        public RaceLauncherForm(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
            InitializeComponent();

            LoadRaceSetups();
        }

        public string CloudLink
        {
            get { return _cloudLink; }
        }

        private void LoadRaceSetups()
        {
            // Items are keyed and labelled by setup name, and later lookups use that name to find
            // the setup again.
            lstConfigurations.Items.Clear();

            foreach (RaceSetup raceSetup in GlobalDataSettings.RaceSetups)
            {
                var item = new ListViewItem()
                {
                    Name = raceSetup.Name,
                    Text = raceSetup.Name,
                    ImageIndex = GetImageId(raceSetup.Image)
                };
                                    
                lstConfigurations.Items.Add(item);
            }
        }

        /// <summary>
        /// Only items still at index -1 are retried, so a setup that gains an image later gets an
        /// icon without duplicating icons already added.
        /// </summary>
        private void FixRaceSetupImages()
        {
            foreach (ListViewItem listViewItem in lstConfigurations.Items)
            {
                if (listViewItem.ImageIndex == -1)
                {
                    RaceSetup raceSetupItem = GlobalDataSettings.RaceSetups.Find(x => x.Name == listViewItem.Text);
                    if (raceSetupItem != null && raceSetupItem.Image != null)
                    {
                        listViewItem.ImageIndex = GetImageId(raceSetupItem.Image);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the image and returns its new index; for example, with two images already listed
        /// the result is 2. A null image gives -1, and the item is then drawn without an icon. Each
        /// call adds a new entry, even for an image added before.
        /// </summary>
        private int GetImageId(System.Drawing.Image image)
        {
            if (image != null)
            {
                largeImageList.Images.Add(image);
                return largeImageList.Images.Count - 1;
            }

            return -1;
        }

        /// <summary>
        /// Looks up the first setup whose name matches the selected item's text. Clearing the
        /// selection keeps the last link.
        /// </summary>
        private void lstConfigurations_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstConfigurations.SelectedItems.Count > 0 && lstConfigurations.SelectedItems[0] != null)
            {
                _cloudLink = GlobalDataSettings.RaceSetups.Find(x => x.Name == lstConfigurations.SelectedItems[0].Text).CloudLink;
            }
        }

        private void lstConfigurations_DoubleClick(object sender, EventArgs e)
        {
            // Accepts the dialog with OK and closes it.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void RaceSetupForm_Activated(object sender, EventArgs e)
        {
            FixRaceSetupImages();
        }

        private void btnLaunch_Click(object sender, EventArgs e)
        {
            // If no link has been chosen, a message box asks for a valid race and the dialog stays
            // open.
            if (string.IsNullOrEmpty(_cloudLink))
            {
                OkForm okForm = new OkForm("Race Launcher", "Select a valid Race.");
                okForm.ShowDialog();
            }
            else
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(RaceLauncherForm));
            lstConfigurations = new ListView();
            largeImageList = new ImageList(components);
            btnLaunch = new Button();
            SuspendLayout();

            lstConfigurations.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            lstConfigurations.HideSelection = false;
            lstConfigurations.LargeImageList = largeImageList;
            lstConfigurations.Location = new Point(12, 12);
            lstConfigurations.MultiSelect = false;
            lstConfigurations.Name = "lstConfigurations";
            lstConfigurations.Size = new Size(503, 245);
            lstConfigurations.TabIndex = 0;
            lstConfigurations.UseCompatibleStateImageBehavior = false;
            lstConfigurations.SelectedIndexChanged += lstConfigurations_SelectedIndexChanged;
            lstConfigurations.DoubleClick += lstConfigurations_DoubleClick;

            largeImageList.ColorDepth = ColorDepth.Depth8Bit;
            largeImageList.ImageSize = new Size(32, 32);
            largeImageList.TransparentColor = Color.Transparent;

            btnLaunch.Anchor = AnchorStyles.Bottom;
            btnLaunch.Location = new Point(223, 263);
            btnLaunch.Name = "btnLaunch";
            btnLaunch.Size = new Size(82, 23);
            btnLaunch.TabIndex = 1;
            btnLaunch.Text = "Launch";
            btnLaunch.UseVisualStyleBackColor = true;
            btnLaunch.Click += btnLaunch_Click;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(527, 298);
            Controls.Add(btnLaunch);
            Controls.Add(lstConfigurations);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "RaceLauncherForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Race Launcher";
            Activated += RaceSetupForm_Activated;
            ResumeLayout(false);
        }
    }
}
