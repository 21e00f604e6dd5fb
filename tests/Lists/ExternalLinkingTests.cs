using System.Collections.Generic;
using System.Xml;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.Lists
{
    [Collection("WinForms")]
    public class ExternalLinkingTests
    {
        // Symbols queued for the default link list go out through its connector, rewritten by the
        // list's symbol translation rule; with no target window linked, the form comes forward.
        [Fact]
        public void QueuedSymbolsAreTranslatedAndSentThroughTheListsConnector()
        {
            XmlDocument config = new XmlDocument();
            config.LoadXml("<APP><SYMBOL_TRANSLATION><SYMBOL_GROUPS><GROUP NAME=\"Plain\" /></SYMBOL_GROUPS>"
                + "<Plain><RULE PATTERN=\"^nyse:(.*)$\" REPLACEMENT=\"$1.N\" /></Plain></SYMBOL_TRANSLATION></APP>");
            using (ExternalLinkingForm form = new ExternalLinkingForm(null, new List<XmlNode> { config.DocumentElement }))
            {
                form.AddToSymbols("", "ACME", "NYSE");
                form.AddToSymbols("", "BOLT", "NASDAQ");
                Assert.Empty(form.GetConnector("").Sent);
                Assert.False(form.Visible);

                form.SendSymbols("");
                Assert.Equal(new[] { "acme.N", "bolt" }, form.GetConnector("").Sent);
                Assert.True(form.Visible);
            }
        }
    }
}
