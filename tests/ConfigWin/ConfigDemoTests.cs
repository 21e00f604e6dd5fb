using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.CBT;
using CyleNia.Tests.Alerts;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.Tests.Lists;
using CyleNia.Tests.Support;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    [Collection("WinForms")]
    public class ConfigDemoTests
    {
        private static int Count(Control demo)
        {
            int count;
            return int.TryParse(demo.Controls.Find("histogramTotalLabel", true)[0].Text.Replace("Count:", ""), out count) ? count : -1;
        }

        // The search tab's Show me on a filter opens its demo with the filter's min and max, the
        // demo's histogram counting the stocks between them; a min changed there and OK come back
        // into the window's config string. With the shipped settings the demo also has its Chart
        // tab (the config demo file comes from the stand-in; the demo reads it once per process, at
        // the first config window: it is read again here, as it is at the program's first one).
        [Fact]
        public void ShowMeShowsTheFiltersBoundsAndOkBringsTheDemosBack()
        {
            FieldInfo initState = typeof(ConfigDemoUserControl).GetField("CurrentInitState", BindingFlags.NonPublic | BindingFlags.Static);
            initState.SetValue(null, Enum.ToObject(initState.FieldType, 0));
            ShippedSettings.With(ShowMe);
        }

        private static void ShowMe()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (ConfigWindow window = new ConfigWindow(ConfigurationType.Alert, standIn.Master, "form=1&MinFCD=0.5&MaxFCD=2&show0=D_Symbol&WN=Mine"))
            {
                window.Show();
                Assert.NotNull(Pump.For(() => window.Controls.Find("MinFCD", true).OfType<TextBox>().FirstOrDefault()));
                // The stand-in's prices first move a second after it starts; until then every
                // stock is at its close and the histogram has a single bar.
                System.Threading.Thread.Sleep(1500);
                string min = null, max = null;
                int between = -1, all = -1;
                bool chart = false;
                DateTime until = DateTime.Now.AddSeconds(20);
                Timer user = new Timer { Interval = 200 };
                user.Tick += delegate
                {
                    Form demo = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Visible && f.Controls.OfType<ConfigDemoUserControl>().Any());
                    if (demo == null || (Count(demo) < 0 && DateTime.Now < until))
                        return;
                    user.Stop();
                    chart = demo.Controls.Find("viewsTabControl", true).OfType<TabControl>().First().TabPages.Cast<TabPage>().Any(page => page.Text == "Chart");
                    TextBox minBox = (TextBox)demo.Controls.Find("minTextBox", true)[0];
                    TextBox maxBox = (TextBox)demo.Controls.Find("maxTextBox", true)[0];
                    min = minBox.Text;
                    max = maxBox.Text;
                    between = Count(demo);
                    minBox.Text = "";
                    maxBox.Text = "";
                    all = Count(demo);
                    minBox.Text = "1";
                    maxBox.Text = "2";
                    ((Button)demo.AcceptButton).PerformClick();
                };
                user.Start();
                window.Controls.Find("tabStrategies", true).OfType<TabControl>().First().SelectedTab = window.Controls.Find("tabSearch", true).OfType<TabPage>().First();
                ListBox results = window.Controls.Find("lstSearchResults", true).OfType<ListBox>().First();
                results.SelectedItem = Pump.For(() => results.Items.OfType<Filter>().FirstOrDefault(filter => filter.InternalCode == "FCD"));
                window.Controls.Find("showMeButton", true).OfType<Button>().First().PerformClick();
                user.Dispose();

                Assert.Equal("0.5", min);
                Assert.Equal("2", max);
                Assert.InRange(between, 0, all - 1);
                Assert.True(chart);
                string config = window.Strategy.MakeConfigString();
                Assert.Contains("MinFCD=1", config);
                Assert.Contains("MaxFCD=2", config);
            }
        }
    }
}
