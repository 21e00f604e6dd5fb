using System;
using System.Linq;
using System.Threading;
using CyleNia.TIProGUI.SymbolListEditorV2;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// The symbol list the starter watchlist shows: the account's list of that name, made
    /// when it has none. The account's lists may still be on their way, so it waits for them.
    /// </summary>
    public static class StarterList
    {
        public const string Name = "Starter list";

        /// <summary>
        /// Calls done with the list's id once the lists are there, or failed when they did not
        /// come within the wait. Either may be called on another thread.
        /// </summary>
        public static void Ensure(ISymbolListServer server, Action<int> done, Action failed, TimeSpan wait)
        {
            if (server == null) throw new ArgumentNullException("server");
            object gate = new object();
            bool finished = false;
            Timer timer = null;
            Action changed = null;
            Action<bool> finish = ready =>
            {
                lock (gate)
                {
                    if (finished) return;
                    finished = true;
                }
                server.Changed -= changed;
                if (timer != null) timer.Dispose();
                if (!ready)
                {
                    if (failed != null) failed();
                    return;
                }
                int id;
                try
                {
                    SymbolListRow row = server.Rows().FirstOrDefault(r => string.Equals(r.Name, Name, StringComparison.OrdinalIgnoreCase));
                    id = row != null ? row.Id : server.Create(Name);
                }
                catch (Exception)
                {
                    if (failed != null) failed();
                    return;
                }
                if (done != null) done(id);
            };
            changed = () => { if (server.Ready) finish(true); };
            server.Changed += changed;
            if (server.Ready)
            {
                finish(true);
                return;
            }
            timer = new Timer(_ => finish(server.Ready), null, wait, Timeout.InfiniteTimeSpan);
        }
    }
}
