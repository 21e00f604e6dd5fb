/*
 * Opens a classic alert window through MainForm.OpenNew against a data server started in-process
 * by RunningStandIn and waits for the window to appear. It then shows the window's context menu
 * and checks the title and every menu text, submenus included, for the "***" marker.
 * ShippedSettings.With wraps the whole run. The connection master registered under the empty name
 * is cleared in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.Tests.Lists;
using CyleNia.TIProGUI;
using CyleNia.Tests.Support;
using Xunit;

namespace CyleNia.Tests.Alerts
{
    [Collection("WinForms")]
    public class PhrasesTests
    {
        /// <summary>
        /// Walks the menu depth-first: each item's text comes before the texts under it, recursing
        /// into every nested ToolStripMenuItem. Items of other kinds add only their own text.
        /// </summary>
        private static IEnumerable<string> Texts(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                yield return item.Text;
                ToolStripMenuItem menuItem = item as ToolStripMenuItem;
                if (null != menuItem)
                    foreach (string text in Texts(menuItem.DropDownItems))
                        yield return text;
            }
        }

        // A classic alert window opened as New > Classic opens one (MainForm.OpenNew) reads its
        // title and every item of its right-click menu, submenus included, from the shipped phrases: none shows the "***" of a missing phrase.
        [Fact]
        public void ClassicAlertWindowShowsNoMissingPhrase()
        {
            ShippedSettings.With(OpenClassicAlertWindow);
        }

        private static void OpenClassicAlertWindow()
        {
            // Snapshot of the alert windows already open, so the lookup below finds only the one
            // this call creates.
            List<AlertForm> before = Application.OpenForms.OfType<AlertForm>().ToList();
            using (RunningStandIn standIn = new RunningStandIn())
            {
                // Registers the master under the empty name. The finally block resets it to null
                // so the registration does not outlive this using block.
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                try
                {
                    AlertForm.RegisterLayout();
                    using (MainForm main = new MainForm())
                        main.OpenNew("ALERT_WINDOW");
                    GuiEnvironment.MAIN_FORM_OBJECT = null;
                    // Polls through Pump.For for an AlertForm that is not in the earlier snapshot.
                    AlertForm form = Pump.For(() => Application.OpenForms.OfType<AlertForm>().FirstOrDefault(f => !before.Contains(f)));
                    Assert.NotNull(form);
                    using (form)
                    {
                        // Waits until the title is non-empty before the check on it is meaningful.
                        Assert.True(Pump.Until(() => form.Text != ""));
                        ContextMenuStrip menu = form.MyContextMenuStrip;
                        // Shows the menu before reading its items, so items built when it opens
                        // are included.
                        menu.Show(form, Point.Empty);
                        List<string> texts = Texts(menu.Items).ToList();
                        menu.Close();
                        Assert.DoesNotContain("***", form.Text);
                        Assert.Contains("Configure...", texts);
                        // Separators and similar items may have null Text, which is read as empty.
                        Assert.All(texts, text => Assert.DoesNotContain("***", text ?? ""));
                    }
                }
                finally
                {
                    GuiEnvironment.AddConnectionMaster("", null);
                }
            }
        }
    }
}
