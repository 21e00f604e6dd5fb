using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    /// <summary>
    /// The classic cloud: a window saved with SaveToCloud on the data server stand-in (started
    /// in-process) is listed by Load from Cloud and restored through the layout manager.
    /// </summary>
    [Collection("WinForms")]
    public class LoadFromCloudTests : IDisposable
    {
        private const string FORM_TYPE = "CONFIGWIN_CLOUD_TEST";
        private static readonly List<string> Restored = new List<string>();

        /// <summary>A window that saves its title, and a rule that records what is restored.</summary>
        private sealed class Saved : Form, ISaveLayout
        {
            static Saved()
            {
                LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID)
                {
                    Restored.Add(XmlHelper.Property(description, "TITLE", ""));
                });
            }
            public void SaveLayout(XmlNode parent)
            {
                XmlHelper.SetProperty(LayoutManager.SaveBase(parent, this, FORM_TYPE), "TITLE", Text);
            }
            public WindowIconCache WindowIconCache { get { return null; } }
            public bool Pinned { get; set; }
        }

        private readonly RunningStandIn _standIn = new RunningStandIn();
        private readonly ConnectionMaster _master;

        public LoadFromCloudTests()
        {
            _master = _standIn.Master;
        }

        public void Dispose()
        {
            _standIn.Dispose();
        }

        [Fact]
        public void ALayoutSavedOnTheServerIsListedAndRestored()
        {
            string link;
            using (Saved window = new Saved { Text = "Morning gappers", ShowInTaskbar = false })
            {
                window.Show();
                link = SaveToCloud.DoIt(_master.SendManager, window, true);
            }
            Assert.NotEqual("", link);
            Restored.Clear();

            using (LoadFromCloud load = new LoadFromCloud(_master.SendManager))
            {
                load.Show();
                ListView list = (ListView)load.Controls.Find("listView1", true)[0];
                ListViewItem item = Pump.For(() => list.Items.Cast<ListViewItem>().FirstOrDefault(row => row.Text == "Morning gappers"));
                Assert.NotNull(item);
                item.Selected = true;
                ((Button)load.Controls.Find("loadButton", true)[0]).PerformClick();
                Pump.For(() => Restored.Count > 0 ? Restored : null);
            }

            Assert.Equal(new[] { "Morning gappers" }, Restored);
        }

        // The type filter changed twice before the list comes back: each reply replaces the rows,
        // so a saved layout is listed once.
        [Fact]
        public void TwoQuickTypeChangesListEachLayoutOnce()
        {
            using (Saved window = new Saved { Text = "Closing runners", ShowInTaskbar = false })
            {
                window.Show();
                Assert.NotEqual("", SaveToCloud.DoIt(_master.SendManager, window, true));
            }

            using (LoadFromCloud load = new LoadFromCloud(_master.SendManager))
            {
                load.Show();
                ListView list = (ListView)load.Controls.Find("listView1", true)[0];
                Func<int> listed = () => list.Items.Cast<ListViewItem>().Count(row => row.Text == "Closing runners");
                Assert.True(Pump.Until(() => listed() == 1));
                ComboBox type = (ComboBox)load.Controls.Find("cboFileType", true)[0];
                type.SelectedIndex = 1;
                type.SelectedIndex = 0;
                // The row comes back with the first reply; the second reply must not add it again.
                Assert.True(Pump.Until(() => listed() > 0));
                Pump.Until(() => listed() > 1, 3);
                Assert.Equal(1, listed());
            }
        }
    }
}
