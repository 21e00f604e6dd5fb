using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.Lists
{
    [Collection("WinForms")]
    public class SoundConfigTests
    {
        private static T Find<T>(Form form, string name) where T : Control
        {
            return form.Controls.Find(name, true).OfType<T>().Single();
        }

        // The sound dialog edits the alert's actions as the user clicks: a built-in sound turns
        // the custom-file controls off; Cancel puts back the sound and file it came with.
        [Fact]
        public void TheDialogEditsTheActionsLiveAndCancelPutsThemBack()
        {
            Actions actions = new Actions(null) { SoundType = SoundType.Custom, SoundFile = "bell.wav" };
            using (SoundConfig dialog = new SoundConfig(actions))
            {
                dialog.Show();
                Assert.True(Find<RadioButton>(dialog, "radioButtonCustomSound").Checked);
                Assert.Equal("bell.wav", Find<TextBox>(dialog, "txtSoundFile").Text);

                Find<RadioButton>(dialog, "radioButtonExclamation").Checked = true;
                Assert.Equal(SoundType.Exclamation, actions.SoundType);
                Assert.False(Find<RadioButton>(dialog, "radioButtonCustomSound").Checked);
                Assert.False(Find<Button>(dialog, "btnSelectSound").Enabled);

                Find<Button>(dialog, "btnCancel").PerformClick();
                Assert.Equal(SoundType.Custom, actions.SoundType);
                Assert.Equal("bell.wav", actions.SoundFile);
            }
        }
    }
}
