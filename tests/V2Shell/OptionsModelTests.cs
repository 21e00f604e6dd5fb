using System.Collections.Generic;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.OptionsV2;
using Xunit;

namespace CyleNia.Tests.V2Shell
{
    public class OptionsModelTests
    {
        sealed class World : IOptionsWorld
        {
            public OptionsValues Saved = new OptionsValues();
            public int Writes;
            public OptionsValues Read() => Saved.Clone();
            public void Write(OptionsValues values) { Saved = values; Writes++; }
            public IList<QuickButtonSetup> DefaultButtons() => new List<QuickButtonSetup> { new QuickButtonSetup { ButtonName = "Buy 100" } };
            public QuickButtonSetup EditButton(string mode, QuickButtonSetup button) => button;
            public IList<string> DefaultHashtags => new[] { "#stocks", "#trading" };
            public void ConfigureX() { }
            public void OpenUpgradePage() { }
            public void Log(string message) { }
        }

        [Fact]
        public void TheTimeoutTypedInSecondsIsSnappedAndKeptInRange()
        {
            var values = new OptionsValues();
            values.HttpTimeoutSeconds = 2.34;
            Assert.Equal(2300, values.HttpTimeoutMs);
            values.HttpTimeoutSeconds = 0;
            Assert.Equal(OptionsModel.MinTimeoutMs, values.HttpTimeoutMs);
        }

        [Fact]
        public void SaveWritesTheChangedSettingsAndFinishes()
        {
            var world = new World();
            var model = new OptionsModel(world);
            bool? finished = null;
            model.Finished += saved => finished = saved;
            model.Values.ShowGridLines = !model.Values.ShowGridLines;
            Assert.True(model.NeedsConfirmationToLeave);
            model.Save();
            Assert.Equal(true, finished);
            Assert.Equal(1, world.Writes);
            Assert.True(model.SettingsWereWritten);
            Assert.False(model.NeedsConfirmationToLeave);
        }

        [Fact]
        public void DiscardWritesNothingAndAChangeBackIsNoChange()
        {
            var world = new World();
            var model = new OptionsModel(world);
            bool was = model.Values.SnapWindows;
            model.Values.SnapWindows = !was;
            model.Values.SnapWindows = was;
            Assert.False(model.HasChanges);
            model.Values.SnapWindows = !was;
            model.Discard();
            Assert.Equal(0, world.Writes);
            Assert.False(model.SettingsWereWritten);
        }

        [Fact]
        public void NoMoreButtonsThanTheLimitCanBeActive()
        {
            var model = new OptionsModel(new World());
            string problem = null;
            model.Notice += (text, isProblem) => { if (isProblem) problem = text; };
            for (int i = 0; i < OptionsModel.MaxActiveButtons; i++)
                model.ActivateDefaultButton(model.DefaultButtons[0]);
            Assert.False(model.CanAddButton);
            model.ActivateDefaultButton(model.DefaultButtons[0]);
            Assert.Equal(OptionsModel.MaxActiveButtons, model.Values.ActiveButtons.Count);
            Assert.NotNull(problem);
        }

        [Fact]
        public void GoToFindsAPageByItsTitleAndRefusesAnUnknownOne()
        {
            var model = new OptionsModel(new World());
            Assert.True(model.GoTo("AI Trade Sizing"));
            Assert.Equal(OptionsPage.AiTradeSize, model.Page);
            Assert.True(model.GoTo("brokerage", "Quick Buttons"));
            Assert.Equal(BrokerageTab.QuickButtons, model.Tab);
            Assert.False(model.GoTo("Nowhere"));
            Assert.Equal(OptionsPage.Brokerage, model.Page);
        }

        [Fact]
        public void ResettingHashtagsPutsBackTheDefaultsOnePerLine()
        {
            var model = new OptionsModel(new World());
            model.Values.HashtagsText = "#mine";
            model.ResetHashtags();
            Assert.Equal(new[] { "#stocks", "#trading" }, model.Values.Hashtags());
        }
    }
}
