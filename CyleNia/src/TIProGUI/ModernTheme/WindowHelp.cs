/*
 * Maps window class names to plain-language help (heading, purpose, what to do) for the help a
 * frame shows on its title bar. The table is built once, by the static field initializer calling
 * Build on the class's first use, and nothing here changes it afterwards. A lookup by Type walks
 * up the base-class chain comparing simple class names, so a subclass of a listed window gets its
 * parent's entry. ModernFrameChrome calls For(form.GetType()) in its constructor and puts the
 * result on the frame's Help. A lookup by string matches only the exact name given.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>What one window is for, in plain words.</summary>
    public sealed class WindowHelpEntry
    {
        /// <summary>
        /// Nothing here checks the strings beyond null, so an entry may hold empty text and callers
        /// get it as is.
        /// </summary>
        public WindowHelpEntry(string name, string what, string doThis)
        {
            // Null arguments become empty strings, so Name, What and DoThis never return null and
            // callers need no null checks on the text.
            Name = name ?? "";
            What = what ?? "";
            DoThis = doThis ?? "";
        }

        /// <summary>The window's own name - the heading.</summary>
        public string Name { get; }

        /// <summary>What the window is for, in plain words.</summary>
        public string What { get; }

        /// <summary>What to do in it.</summary>
        public string DoThis { get; }
    }

    /// <summary>
    /// What each window is for, in plain words, for the help the frame shows on its title bar.
    /// </summary>
    /// <remarks>
    /// A window is looked up by its own class name, then by each base class's
    /// (<see cref="For(Type)"/>).
    /// </remarks>
    public static class WindowHelp
    {
        // Keyed by the window's class name as a string.
        private static readonly Dictionary<string, WindowHelpEntry> Entries = Build();

        /// <summary>
        /// Keys are simple class names without namespace, so two window classes with the same name
        /// in different namespaces would both find the same entry.
        /// </summary>
        private static Dictionary<string, WindowHelpEntry> Build()
        {
            // Ordinal comparison makes lookups case-sensitive: "chartwindowv2" finds nothing, only
            // "ChartWindowV2" does.
            var entries = new Dictionary<string, WindowHelpEntry>(StringComparer.Ordinal);
            // The first argument is the class name as Type.Name reports it; the other three are
            // the heading, the purpose and the instructions, passed in that order to
            // WindowHelpEntry.
            Add(entries, "WelcomeWindowV2",
                "Welcome",
                "Your starting page.",
                "Click a tile to open it, or type in the search box to find what you want.");
            Add(entries, "TopListWindowV2",
                "Top List",
                "A live list of stocks, ranked by what is moving most right now.",
                "Pick a list at the top, then click a stock to see it everywhere else.");
            Add(entries, "AlertWindowV2",
                "Alerts",
                "A live feed that pings you when a stock does something interesting, like jumping or breaking a high.",
                "Watch it scroll by and click an alert to see that stock.");
            Add(entries, "ChartWindowV2",
                "Chart",
                "A picture of a stock's price over time.",
                "Type a symbol, pick how far back to look, and spot where the price has been.");
            Add(entries, "NextGenRaceWindow",
                "Stock Race",
                "A race: stocks run across the screen, and the leader is the one moving most.",
                "Watch for the stock pulling ahead and click it.");
            Add(entries, "OddsMakerWindowV2",
                "OddsMaker Quant",
                "A time machine for ideas. It shows how much money a trading idea would have made in the past.",
                "Pick the idea you want to test, run it on past days, and read what it would have made.");
            Add(entries, "OddsMakerClassicWindow",
                "OddsMaker Classic",
                "The first OddsMaker window: the numbers, curves, calendar and breakdowns of a test on past days.",
                "Pick the idea you want to test, run it, and read the numbers, or switch to Quant to see if it holds up.");
            Add(entries, "MultiStrategyWindowV2",
                "Multi-Strategy",
                "A board that compares several trading ideas side by side.",
                "Look at which idea is winning and open it to learn why.");
            Add(entries, "AssistantWindowV2",
                "Assistant",
                "A helper you can chat with in plain English.",
                "Type a question, like what is moving today, and read the answer.");
            Add(entries, "AiTradesWindowV2",
                "AI Strategy Trades",
                "Cylenia from Holly, our AI. They are shown live with how they are doing today.",
                "See what Holly is trading and click an idea to look closer.");
            Add(entries, "SingleStockWindowV2",
                "Single Stock",
                "Everything about one stock on one page.",
                "Type a symbol and scroll through its price, news and numbers.");
            Add(entries, "WatchlistWindowV2",
                "Watchlist",
                "Your own list of stocks to keep an eye on.",
                "Add the stocks you care about and watch their prices live.");
            Add(entries, "SymbolListEditorWindowV2",
                "Symbol Lists",
                "Saved groups of stocks, like your favorites or a theme you follow.",
                "Make a list, add stocks to it, and open it in other windows.");
            Add(entries, "MarketExplorerWindowV2",
                "Market Explorer",
                "A map of the whole market so you can see which parts are hot or cold.",
                "Look for the bright colors, then click in to see the stocks behind them.");
            Add(entries, "PriceAlertsWindowV2",
                "Price Alerts",
                "A list of the price alerts you have set, with how far each stock is from its price.",
                "Look at which stocks are close to their price, and add or remove an alert.");
            Add(entries, "CompareCountWindowV2",
                "Compare Count",
                "Three cards that count how many stocks are up and down, with a chart under them.",
                "Look at the counts to see whether the market is rising or falling.");
            Add(entries, "MarketMomentumWindowV2",
                "Market Momentum",
                "Three bars that show which way the market is leaning right now.",
                "Glance at it to see if buyers or sellers are winning.");
            Add(entries, "ChannelBarWindowV2",
                "Channels",
                "Ready-made stock feeds, each one built around a style of trading.",
                "Pick a channel that sounds like you and watch its stocks stream in.");
            Add(entries, "BrokeragePlusV2Window",
                "Brokerage Plus",
                "Where you place and watch trades: your account, what you own right now, your orders and the order ticket.",
                "Make sure the right account is picked, check your positions and orders, and use the order ticket to place a trade.");
            // The finished table is returned to the static initializer, which stores it in
            // Entries.
            return entries;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException on a key already present, and because Build runs
        /// from the static initializer, listing the same class name twice would make every use of
        /// WindowHelp fail with a TypeInitializationException.
        /// </summary>
        private static void Add(Dictionary<string, WindowHelpEntry> entries, string windowTypeName,
            string name, string what, string doThis) =>
            entries.Add(windowTypeName, new WindowHelpEntry(name, what, doThis));

        /// <summary>The entry for a window's type or the nearest base type that has one, or
        /// <c>null</c>.</summary>
        public static WindowHelpEntry For(Type windowType)
        {
            // The walk ends at object or when BaseType is null, and a null windowType skips the
            // loop and returns null. Example: for a class MyChart deriving from ChartWindowV2 with
            // no entry of its own, "MyChart" misses, then "ChartWindowV2" hits and the Chart entry
            // is returned.
            for (var type = windowType; type != null && type != typeof(object); type = type.BaseType)
            {
                // Type.Name of a generic class carries its arity, such as "List`1", so a generic
                // window class would only match a key written in that form.
                if (Entries.TryGetValue(type.Name, out var entry)) return entry;
            }
            // Null when no class from windowType up to object has an entry; the frame chrome
            // stores whatever comes back here as the frame's Help.
            return null;
        }

        /// <summary>
        /// The entry for a window's type name, or <c>null</c>.
        /// </summary>
        public static WindowHelpEntry For(string windowTypeName) =>
            windowTypeName == null ? null : Entries.TryGetValue(windowTypeName, out var entry) ? entry : null;

        /// <summary>Every window type name with an entry.</summary>
        public static IEnumerable<string> TypeNames => Entries.Keys;
    }
}
