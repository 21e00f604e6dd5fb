using System.Drawing;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.Charts
{
    public class LinkGlyphIconTests
    {
        [Fact]
        public void ChannelColourComesFromTheChannelTheDockOrNothing()
        {
            SymbolLinkChannels.Channels["Teal"] = Color.Teal;
            try
            {
                Assert.Equal(Color.Teal.ToArgb(), LinkGlyphIcon.ChannelColor("teal", null).ToArgb());
                Assert.Equal(Color.Gold.ToArgb(), LinkGlyphIcon.ChannelColor(SymbolLinkChannels.DockWindowChannel, Color.Gold).ToArgb());
                Assert.Equal(LinkGlyphIcon.Unlinked, LinkGlyphIcon.ChannelColor(SymbolLinkChannels.DefaultLinkChannel, Color.Gold));
                Assert.Equal(LinkGlyphIcon.Unlinked, LinkGlyphIcon.ChannelColor("No such channel", null));
            }
            finally { SymbolLinkChannels.Channels.Remove("Teal"); }
        }

        [Fact]
        public void DarkChannelColourIsLiftedForTheTitleBar()
        {
            Assert.Equal(Color.FromArgb(85, 85, 85).ToArgb(), LinkGlyphIcon.GlyphColor(Color.Black).ToArgb());
            Assert.Equal(Color.Gold.ToArgb(), LinkGlyphIcon.GlyphColor(Color.Gold).ToArgb());
        }
    }
}
