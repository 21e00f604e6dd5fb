/*
 * Tests the options dialog's model against GuiEnvironment's real settings in a temporary folder
 * tree. The constructor writes a small program Common.xml with one hashtag phrase and one default
 * button, then loads settings from the program and data folders under that root. xUnit makes a new
 * instance for each test, so each test gets its own root. Dispose restores the static settings
 * captured when the instance was built and deletes the folder. A restart is simulated by calling
 * Start again and then OptionsWorld.Apply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.OptionsV2;
using Xunit;

namespace CyleNia.Tests.V2Shell
{
    /// <summary>
    /// The options dialog's model over the program's own settings (OptionsWorld): GuiEnvironment's
    /// fields and the OPTIONS node of the user's Custom4.xml, in a data folder of the test's own.
    /// </summary>
    public class OptionsModelTests : IDisposable
    {
        /// <summary>
        /// The GUID keeps each test instance's folder tree separate.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "OptionsV2" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the values from
        /// before LoadSettings changes them.
        /// </summary>
        private readonly List<XmlNode> _oldConfig = GuiEnvironment.XmlConfig;
        private readonly string _oldDataDirectory = GuiEnvironment.DataDirectory;
        private readonly bool _oldGridLines = GuiEnvironment.ShowGridLines;
        private readonly int _oldAiShares = GuiEnvironment.AiSharesPerTrade;
        private readonly TimeZoneInfo _oldZone = ServerFormats.CurrentTimeZone;

        public OptionsModelTests()
        {
            Directory.CreateDirectory(Path.Combine(_root, "program", "Settings"));
            // These lines supply the TWITTER_HASH text that ResetHashtags restores and the "Buy
            // 100" button used as DefaultButtons[0].
            File.WriteAllText(Path.Combine(_root, "program", "Settings", "Common.xml"),
                "<CONFIG><SOCIAL_NETWORKING><PHRASES><TWITTER_HASH TEXT='#stocks #trading'/></PHRASES></SOCIAL_NETWORKING>" +
                "<OPTIONS><DEFAULT_BUTTONS><BUTTON ButtonName='Buy 100' OrderQuantity='100' OrderQuantityUnits='Shares'/></DEFAULT_BUTTONS></OPTIONS></CONFIG>");
            Start();
        }

        /// <summary>
        /// The user's options file, which exists only once settings have been saved.
        /// </summary>
        private string UserConfigFile { get { return Path.Combine(_root, "data", "Custom4.xml"); } }

        private void Start()
        {
            // Called again after a save to act like a restart: program defaults first, then the
            // data folder.
            GuiEnvironment.LoadSettings(Path.Combine(_root, "program"), Path.Combine(_root, "data"));
        }

        public void Dispose()
        {
            GuiEnvironment.XmlConfig = _oldConfig;
            GuiEnvironment.DataDirectory = _oldDataDirectory;
            GuiEnvironment.ShowGridLines = _oldGridLines;
            GuiEnvironment.AiSharesPerTrade = _oldAiShares;
            ServerFormats.CurrentTimeZone = _oldZone;
            // Deletion errors are swallowed so cleanup cannot fail the run.
            try { Directory.Delete(_root, true); } catch (Exception) { }
        }

        [Fact]
        public void TheTimeoutTypedInSecondsIsSnappedAndKeptInRange()
        {
            var values = new OptionsValues();
            values.HttpTimeoutSeconds = 2.34;
            // 2.34 s is stored as 2300 ms, not 2340.
            Assert.Equal(2300, values.HttpTimeoutMs);
            values.HttpTimeoutSeconds = 0;
            // Zero is raised to the minimum rather than accepted.
            Assert.Equal(OptionsModel.MinTimeoutMs, values.HttpTimeoutMs);
        }

        [Fact]
        public void SaveSetsTheProgramsSettingsAndTheNextStartReadsThemBack()
        {
            var model = new OptionsModel(new OptionsWorld());
            bool? finished = null;
            model.Finished += saved => finished = saved;
            // Inverting the current value guarantees a real change whatever the starting state.
            bool gridLines = !GuiEnvironment.ShowGridLines;
            model.Values.ShowGridLines = gridLines;
            model.Values.AiShares = 250;
            model.Values.TimeZoneId = "America/Chicago";
            model.Values.ProxyHost = "proxy.example";
            model.ActivateDefaultButton(model.DefaultButtons[0]);
            // The unsaved edits, including the added button, mean leaving would need confirmation.
            Assert.True(model.NeedsConfirmationToLeave);
            model.Save();
            // Save raises Finished with true before it returns.
            Assert.Equal(true, finished);
            Assert.False(model.NeedsConfirmationToLeave);
            Assert.Equal(gridLines, GuiEnvironment.ShowGridLines);
            Assert.Equal(250, GuiEnvironment.AiSharesPerTrade);
            Assert.Equal("America/Chicago", ServerFormats.CurrentTimeZone.Id);

            // The next start: the program's defaults, then the data folder's files.
            GuiEnvironment.ShowGridLines = !gridLines;
            // These values differ from the saved ones, so matching after Start proves they were
            // read back from disk.
            GuiEnvironment.AiSharesPerTrade = 100;
            ServerFormats.CurrentTimeZone = null;
            Start();
            // Start alone does not bring back these fields; Apply sets them from the saved
            // options.
            OptionsWorld.Apply();
            Assert.Equal(gridLines, GuiEnvironment.ShowGridLines);
            Assert.Equal(250, GuiEnvironment.AiSharesPerTrade);
            Assert.Equal("America/Chicago", ServerFormats.CurrentTimeZone.Id);
            OptionsValues again = new OptionsWorld().Read();
            Assert.Equal("proxy.example", again.ProxyHost);
            // The button activated earlier keeps the default's quantity of 100.
            Assert.Equal(100m, Assert.Single(again.ActiveButtons).OrderQuantity);
        }

        [Fact]
        public void DiscardWritesNothingAndAChangeBackIsNoChange()
        {
            var model = new OptionsModel(new OptionsWorld());
            bool was = model.Values.SnapWindows;
            model.Values.SnapWindows = !was;
            model.Values.SnapWindows = was;
            // Changes are judged against the starting values, so toggling back leaves nothing to
            // save.
            Assert.False(model.HasChanges);
            model.Values.SnapWindows = !was;
            model.Discard();
            // Discard leaves GuiEnvironment as it was and creates no user file.
            Assert.Equal(was, GuiEnvironment.SnapToGrid);
            Assert.False(File.Exists(UserConfigFile));
            Assert.False(model.SettingsWereWritten);
        }

        [Fact]
        public void NoMoreButtonsThanTheLimitCanBeActive()
        {
            var model = new OptionsModel(new OptionsWorld());
            string problem = null;
            model.Notice += (text, isProblem) => { if (isProblem) problem = text; };
            // Fills the list up to the limit using the same default button.
            for (int i = 0; i < OptionsModel.MaxActiveButtons; i++)
                model.ActivateDefaultButton(model.DefaultButtons[0]);
            Assert.False(model.CanAddButton);
            // One more activation is refused and raises a Notice flagged as a problem.
            model.ActivateDefaultButton(model.DefaultButtons[0]);
            Assert.Equal(OptionsModel.MaxActiveButtons, model.Values.ActiveButtons.Count);
            Assert.NotNull(problem);
        }

        [Fact]
        public void GoToFindsAPageByItsTitleAndRefusesAnUnknownOne()
        {
            var model = new OptionsModel(new OptionsWorld());
            // A page is found by its title.
            Assert.True(model.GoTo("AI Trade Sizing"));
            Assert.Equal(OptionsPage.AiTradeSize, model.Page);
            // The second argument chooses the tab within the page.
            Assert.True(model.GoTo("brokerage", "Quick Buttons"));
            Assert.Equal(BrokerageTab.QuickButtons, model.Tab);
            Assert.False(model.GoTo("Nowhere"));
            // The refused GoTo leaves the page chosen by the previous call.
            Assert.Equal(OptionsPage.Brokerage, model.Page);
        }

        [Fact]
        public void ResettingHashtagsPutsBackTheDefaultsOnePerLine()
        {
            var model = new OptionsModel(new OptionsWorld());
            model.Values.HashtagsText = "#mine";
            // The reset text comes from Common.xml, and Hashtags splits it into one entry per tag.
            model.ResetHashtags();
            Assert.Equal(new[] { "#stocks", "#trading" }, model.Values.Hashtags());
        }
    }
}
