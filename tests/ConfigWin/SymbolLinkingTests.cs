using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    // WinForms under Mono is not safe from parallel test threads: these run one at a time.
    [Collection("WinForms")]
    public class SymbolLinkingTests
    {
        /// <summary>A window that takes linked symbols, on a channel.</summary>
        private sealed class Linked : Form, IAcceptSymbolLinking
        {
            public readonly List<string> Received = new List<string>();
            public Linked(string channel, bool enabled) { LinkChannel = channel; LinkEnabled = enabled; ShowInTaskbar = false; }
            public string CurrentSymbol() { return Received.Count == 0 ? "" : Received[Received.Count - 1]; }
            public void ChangeSymbol(string symbol, RowData rowData, string sourceWindow) { Received.Add(symbol + " from " + sourceWindow); }
            public string LinkChannel { get; set; }
            public bool LinkEnabled { get; set; }
        }

        // A symbol sent on a channel reaches the open windows on that channel and on "Link to
        // All", but not the sender, a window on another channel, or one with linking turned off.
        [Fact]
        public void ASymbolGoesToTheWindowsLinkedOnItsChannel()
        {
            Linked source = new Linked("Green", true) { Text = "Scanner" };
            Linked green = new Linked("Green", true);
            Linked all = new Linked(SymbolLinkChannels.DefaultLinkChannel, true);
            Linked red = new Linked("Red", true);
            Linked off = new Linked("Green", false);
            Linked[] windows = { source, green, all, red, off };
            try
            {
                foreach (Linked window in windows)
                    window.Show();

                GuiEnvironment.sendSymbolToExternalConnector("ACME", "NASDAQ", "", source, null, linkChannel: "Green");

                Assert.Equal(new[] { "ACME from Scanner" }, green.Received);
                Assert.Equal(new[] { "ACME from Scanner" }, all.Received);
                Assert.Empty(source.Received);
                Assert.Empty(red.Received);
                Assert.Empty(off.Received);
            }
            finally
            {
                foreach (Linked window in windows)
                    window.Dispose();
            }
        }
    }
}
