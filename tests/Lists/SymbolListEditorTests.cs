using System.Collections.Generic;
using System.Linq;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.SymbolListEditorV2;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Lists
{
    public class SymbolListEditorTests
    {
        // The Symbol Lists v2 model makes a list on the server, refuses a second one of the same
        // name, and saves what was typed into and taken out of the open list; a fresh read of the
        // server's lists finds it.
        [Fact]
        public void AListMadeAndEditedInTheEditorIsOnTheServer()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (CacheSymbolListServer server = new CacheSymbolListServer(GuiEnvironment.GetSymbolListsCacheManager(standIn.Master)))
            using (SymbolListEditorModel model = new SymbolListEditorModel(server))
            {
                Assert.NotNull(RunningStandIn.Wait(() => model.Ready ? model : null));
                EditorResult made = model.CreateList("Tech", new[] { "ACME", "BOLT" });
                Assert.True(made.Ok, made.Message);
                Assert.False(model.CreateList(" tech ").Ok);

                Assert.True(model.Select(new[] { made.Id }));
                model.AddText("ZEPH, acme");
                Assert.Equal(1, model.RemoveSymbols(new[] { "BOLT" }));
                Assert.True(model.SaveDraft().Ok);

                SymbolListsCacheManager reread = new SymbolListsCacheManager(standIn.Master);
                Assert.NotNull(RunningStandIn.Wait(() => reread.Ready ? reread : null));
                Assert.Equal("Tech", reread.GetListName(made.Id, null));
                Assert.Equal(new[] { "ACME", "ZEPH" }, reread.GetSymbols(made.Id).OrderBy(symbol => symbol));
            }
        }

        // A list asked for while a change to it is still on its way comes back as the server holds
        // it after the change, not with the change's own reply, which carries no symbols.
        [Fact]
        public void AListAskedForWhileItsChangeIsOnItsWayComesBackWithTheChange()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                ListManager.List list = standIn.Master.ListManager.Find(4711);
                list.Name = "Watch";
                HashSet<string> symbols = null;
                list.AddSymbol("ACME");
                list.RequestFromServer((returned, sent) => symbols = sent);
                Assert.Equal(new[] { "ACME" }, RunningStandIn.Wait(() => symbols));
            }
        }

        // A list of 3000 symbols, more than one update_list's 20000 characters of adds, set and
        // asked for while another change is on its way, reaches the server and comes back whole.
        [Fact]
        public void AListTooLongForOneMessageReachesTheServerWhole()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                ListManager.List list = standIn.Master.ListManager.Find(4712);
                list.Name = "Long";
                HashSet<string> all = new HashSet<string>(Enumerable.Range(0, 3000).Select(i => "SYM" + i.ToString("D5")));
                HashSet<string> symbols = null;
                list.AddSymbol("ACME");
                list.SetAllSymbols(all);
                list.RequestFromServer((returned, sent) => symbols = sent);
                Assert.True(all.SetEquals(RunningStandIn.Wait(() => symbols)));
            }
        }
    }
}
