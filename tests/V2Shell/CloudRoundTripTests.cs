/*
 * Saves one window to the cloud through the running server's send manager, then lists and loads it
 * back. SaveModel and CloudModel share a single World. World offers one fixed window and one fixed
 * layout and records what Restore receives. Each step waits until the model reaches a phase, since
 * replies arrive asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI.LoadFromCloudV2;
using CyleNia.TIProGUI.SaveToCloudV2;
using CyleNia.ZenbeLio.Interfaces;
using Xunit;

namespace CyleNia.Tests.V2Shell
{
    public class CloudRoundTripTests
    {
        /// <summary>
        /// The &amp;amp; in CONFIG is XML escaping; once parsed the attribute holds a plain &amp;,
        /// as the final assertion expects.
        /// </summary>
        private const string LAYOUT = "<LAYOUT><WINDOW FORM_TYPE=\"ALERT_WINDOW_V2\" CONFIG=\"form=1&amp;Sh_NHP=on\" /></LAYOUT>";

        /// <summary>The save and load windows' worlds over the stand-in's connection, with one open window.</summary>
        private sealed class World : ISaveCloudWorld, ICloudWorld
        {
            private readonly ISendManager _send;
            public XmlDocument Restored;
            public bool RestoredClearing;
            public World(ISendManager send) { _send = send; }

            public IList<SaveWindowInfo> Windows()
            {
                return new List<SaveWindowInfo> { new SaveWindowInfo { Handle = "alerts", Kind = SaveRowKind.Window, Title = "My alerts", WindowName = "ALERTS" } };
            }
            public SaveLayoutResult BuildLayout(IList<object> windows, bool includeSpecial)
            {
                // A layout is produced only when exactly the "alerts" handle is chosen; any other
                // choice gets null.
                return new SaveLayoutResult { Layout = windows.SequenceEqual(new object[] { "alerts" }) ? LAYOUT : null };
            }
            public string Unavailable() { return null; }
            public bool FillScreenOffered { get { return false; } }
            public bool OnOneScreen(IList<object> windows) { return true; }
            /// <summary>
            /// Adapts the send manager's callback to Action&lt;byte[]&gt;, dropping the client id.
            /// </summary>
            public void Send(Dictionary<string, byte[]> message, Action<byte[]> done) { _send.SendMessage(message, (body, id) => done(body)); }
            public bool SetClipboardText(string text) { return true; }
            public string PrivateListWarning() { return null; }
            public void ShowClassicShare(string link, bool showPrivateListWarning) { }
            public void Log(string line) { }
            /// <summary>
            /// Stores the arguments instead of opening windows, so the test can inspect them.
            /// </summary>
            public void Restore(XmlDocument layout, bool clearPrevious, bool fillScreen) { RestoredClearing = clearPrevious; Restored = layout; }
            public void OpenCollaborate(CollaborateTarget target, string configuration) { }
            public string ClipboardText() { return null; }
        }

        [Fact]
        public void AWindowSavedToTheCloudIsListedAndLoadsBackItsLayout()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                World world = new World(standIn.Master.SendManager);
                SaveModel save = new SaveModel(world);
                // Checking the only row gives the save something to send, which CanSave depends
                // on.
                save.Rows[0].IsChecked = true;
                save.ClearPrevious = true;
                Assert.True(save.CanSave);
                save.Save();
                // The lambda yields null until the save reaches Done and then yields its link, so
                // NotNull means a link arrived.
                Assert.NotNull(RunningStandIn.Wait(() => save.Phase == SavePhase.Done ? save.Link : null));

                CloudModel load = new CloudModel(world, false);
                load.Refresh();
                Assert.NotNull(RunningStandIn.Wait(() => load.Phase == CloudPhase.Ready ? load : null));
                // Single fails if the book lists anything besides this save.
                CloudItem item = load.Book.All.Single();
                Assert.Equal("My alerts", item.Title);
                Assert.Equal(save.Link, item.Link);
                Assert.Equal(1, item.WindowCount);

                bool? finished = null;
                // Subscribing before Load makes sure the result is not missed.
                load.Finished += ok => finished = ok;
                load.SetSelection(new[] { item });
                load.Load();
                Assert.NotNull(RunningStandIn.Wait(() => finished.HasValue ? (object)finished : null));
                Assert.True(finished.Value);
                // The ClearPrevious choice made when saving reaches Restore when loading.
                Assert.True(world.RestoredClearing);
                Assert.Equal("form=1&Sh_NHP=on", world.Restored.DocumentElement["WINDOW"].GetAttribute("CONFIG"));
            }
        }
    }
}
