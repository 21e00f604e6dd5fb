using System.Xml;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernActions;
using Xunit;

namespace CyleNia.Tests.Alerts
{
    public class AlertsTests
    {
        // The %R reading: a value past the high end is pinned there and counts as bullish.
        [Fact]
        public void PositionInRangeMarkPinsAValueBeyondTheHighEnd()
        {
            RangeMark mark = PositionInRange.Mark(130);
            Assert.True(mark.HasValue);
            Assert.Equal(1.0, mark.Position);
            Assert.True(mark.BeyondHigh);
            Assert.Equal(RangeZone.Bull, mark.Zone);
        }

        // The classic bar grows from the middle toward the low end, faint close to the middle.
        [Fact]
        public void PositionInRangeClassicBarGrowsTowardTheLowEnd()
        {
            ClassicBar bar = PositionInRange.Classic(45);
            Assert.Equal(RangeSide.Low, bar.Side);
            Assert.False(bar.Solid);
            Assert.Equal(0.1, bar.Fraction, 6);
            Assert.Equal(0x33, bar.Alpha);
        }

        // A window's saved ACTIONS come back, and the card then reads them as lit.
        [Fact]
        public void SavedActionsLoadBackAndLightTheCard()
        {
            XmlDocument document = new XmlDocument();
            XmlElement window = document.CreateElement("WINDOW");
            document.AppendChild(window);
            Actions saved = new Actions(null) { PlaySound = true, SoundType = SoundType.TextToSpeech, VerboseTextToSpeech = true };
            saved.Save(window);

            Actions loaded = new Actions(null);
            loaded.Load(window);
            Assert.True(ActionsCardRules.IsLit(loaded, false));
            Assert.False(ActionsCardRules.IsUntouched(loaded));
            Assert.Equal(SoundType.TextToSpeech, loaded.SoundType);
        }

        // Only verbose speech fills the template; otherwise the symbol alone is said.
        [Fact]
        public void SpeechSaysTheSymbolUnlessVerbose()
        {
            var rules = AlertActionTexts.SampleRules(AlertActionsFor.Alert, "Gappers");
            Actions actions = new Actions(null);
            Assert.Equal("AAPL", actions.GetTextToSpeak("{SYMBOL} {DESCRIPTION}", rules));
            actions.VerboseTextToSpeech = true;
            Assert.Equal("AAPL Running up now", actions.GetTextToSpeak("{SYMBOL} {DESCRIPTION}", rules));
        }
    }
}
