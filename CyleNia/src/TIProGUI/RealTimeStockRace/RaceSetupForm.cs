/*
 * Shows the saved race setups as a large-icon list and keeps the config string of the current
 * choice in _config, which callers read through Config after the dialog closes. Selecting an item
 * copies that setup's config string into _config. The Advanced button opens a StockRace
 * configuration window seeded with _config and replaces it unless that window is canceled.
 * Assigning Config highlights the matching item. OK and Cancel close the dialog through their
 * DialogResult values, and a double-click acts like OK.
 */
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RaceSetupForm : System.Windows.Forms.Form
    {
        private readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// Starts empty and is overwritten by the Config setter, by a list selection or by an
        /// accepted Advanced window, whichever happens last.
        /// </summary>
        private string _config = "";

        public RaceSetupForm(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
            // InitializeComponent must run first because LoadRaceSetups fills lstConfigurations
            // and largeImageList, which it creates.
            InitializeComponent();
            LoadRaceSetups();
        }

        public string Config
        {
            get
            {
                return _config;
            }

            set
            {
                _config = value;
                // A matching item is selected only when some setup's Config equals the assigned
                // string exactly; otherwise the stored value stays but the list is left as it was.
                SelectRaceSetup(_config);
            }
        }

        private void LoadRaceSetups()
        {
            // The setup name serves as both the item key (Name) and its caption (Text);
            // SelectRaceSetup finds items by the key, while the selection handler looks setups up
            // by the caption.
            lstConfigurations.Items.Clear();
            foreach (var raceSetup in GlobalDataSettings.RaceSetups)
            {
                lstConfigurations.Items.Add(new System.Windows.Forms.ListViewItem()
                {
                    Name = raceSetup.Name,
                    Text = raceSetup.Name,
                    ImageIndex = GetImageId(raceSetup.Image)
                });
            }
        }

        private void FixRaceSetupImages()
        {
            // Runs on every activation and fills in icons only for items still at index -1, so a
            // setup whose image was null at load time gets its icon once an image is present.
            foreach (ListViewItem racer in lstConfigurations.Items)
            {
                if (racer.ImageIndex == -1)
                {
                    var foundRacer = GlobalDataSettings.RaceSetups.Find(x => x.Name == racer.Text);
                    if (foundRacer != null && foundRacer.Image != null)
                    {
                        racer.ImageIndex = GetImageId(foundRacer.Image);
                    }
                }
            }
        }

        private int GetImageId(System.Drawing.Image image)
        {
            // Each call appends, so with three images already in the list the new one gets index
            // 3; null returns -1, which shows no icon.
            if (image != null)
            {
                largeImageList.Images.Add(image);
                return largeImageList.Images.Count - 1;
            }

            return -1;
        }

        private void SelectRaceSetup(string config)
        {
            var foundSetup = GlobalDataSettings.RaceSetups.Find(x => x.Config == config);
            if (foundSetup != null && !string.IsNullOrEmpty(foundSetup.Name))
            {
                // Clears the old selection before selecting the match, so only one item is ever
                // highlighted.
                lstConfigurations.SelectedItems.Clear();
                var founditems = lstConfigurations.Items.Find(foundSetup.Name, false);
                if (founditems.Length > 0)
                {
                    founditems[0].Selected = true;
                }
                // Gives the list focus so the selection stays visible and the keyboard acts on it.
                lstConfigurations.Select();
            }
        }

        private void btnAdvanced_Click(object sender, EventArgs e)
        {

            ConfigWindowWrapper configWindowWrapper = ConfigWindowWrapper.DefaultFactory.Invoke(ConfigurationType.StockRace, _connectionMaster);
            configWindowWrapper.InitialConfig = _config;
            configWindowWrapper.AllowOkayImmediately = true;
            configWindowWrapper.IsDefaultStrategy = true;

            configWindowWrapper.ShowIt();

            // _config changes only when the window is not canceled; the list highlight stays where
            // it was, so the Advanced result holds until another item is selected.
            if (!configWindowWrapper.Canceled)
            {
                _config = configWindowWrapper.Strategy.MakeConfigString();
            }
        }

        private void lstConfigurations_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A selection that becomes empty leaves _config unchanged, so the last choice survives
            // a deselect.
            if (lstConfigurations.SelectedItems.Count > 0 && lstConfigurations.SelectedItems[0] != null)
            {
                _config = GlobalDataSettings.RaceSetups.Find(x => x.Name == lstConfigurations.SelectedItems[0].Text).Config;
            }
        }

        private void lstConfigurations_DoubleClick(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }

        private void RaceSetupForm_Activated(object sender, EventArgs e)
        {
            FixRaceSetupImages();
        }
    }
}
