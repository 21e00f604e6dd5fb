/*
 * Picks the strategies the start screen shows for one kind. It takes them from server-supplied
 * JSON text when that yields any live entry of the kind, and from the embedded JSON list
 * otherwise. For(kind) finds today's date and For(kind, today) tries the server text, then the
 * built-in text. Read parses either text and keeps only entries of that kind that are not hidden
 * and are live on the date. The server source is a settable delegate whose exceptions are
 * swallowed, so a server that fails or is absent falls back to the built-in list instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>The strategies the start screen shows on each door.
    ///
    /// The server can send its own list. When it has nothing live for a door, the
    /// built in list below is used instead.</summary>
    public static class StartScreenStarts
    {
        /// <summary>
        /// Ten entries, five of kind "alert" and five of kind "toplist", each with an id, title,
        /// note and config string. Quotes are doubled because this is a verbatim string. Kind
        /// values must match the kind argument exactly, since Read compares them with ==.
        /// </summary>
        public const string BuiltInJson =
@"{
  ""schema"": 1,
  ""strategies"": [
    { ""id"": ""start-breaking-highs"", ""kind"": ""alert"", ""title"": ""Breaking highs"", ""note"": ""New highs on liquid stocks that trade on volume."",
      ""config"": ""form=1&Sh_NHP=on&Sh_IDH5=on&MinPrice=3&MinRV=2&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Breaking+highs&show0=D_Time&show1=D_Type&show2=D_Symbol&show3=Price&show4=D_Desc&show5=FCD&show6=FCP&show7=TV&show8=RV&show9=&col_ver=1"" },
    { ""id"": ""start-running-up"", ""kind"": ""alert"", ""title"": ""Running up"", ""note"": ""Stocks running up now with a volume spike."",
      ""config"": ""form=1&Sh_RUN=on&Sh_VS1=on&MinPrice=1&MaxPrice=30&MinRV=3&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Running+up&show0=D_Time&show1=D_Type&show2=D_Symbol&show3=Price&show4=D_Desc&show5=FCD&show6=FCP&show7=TV&show8=RV&show9=&col_ver=1"" },
    { ""id"": ""start-vwap-reclaim"", ""kind"": ""alert"", ""title"": ""VWAP reclaim"", ""note"": ""Crossing above VWAP and the open on active names."",
      ""config"": ""form=1&Sh_CAVC=on&Sh_CAOC=on&MinPrice=5&MinRV=1.5&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=VWAP+reclaim&show0=D_Time&show1=D_Type&show2=D_Symbol&show3=Price&show4=D_Desc&show5=FCD&show6=FCP&show7=TV&show8=RV&show9=&col_ver=1"" },
    { ""id"": ""start-breaking-lows"", ""kind"": ""alert"", ""title"": ""Breaking lows"", ""note"": ""New lows on liquid stocks that trade on volume."",
      ""config"": ""form=1&Sh_NLP=on&Sh_IDL5=on&MinPrice=3&MinRV=2&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Breaking+lows&show0=D_Time&show1=D_Type&show2=D_Symbol&show3=Price&show4=D_Desc&show5=FCD&show6=FCP&show7=TV&show8=RV&show9=&col_ver=1"" },
    { ""id"": ""start-running-down"", ""kind"": ""alert"", ""title"": ""Running down"", ""note"": ""Stocks running down now with heavy volume."",
      ""config"": ""form=1&Sh_RDN=on&Sh_VS1=on&MinPrice=3&MinRV=2&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Running+down&show0=D_Time&show1=D_Type&show2=D_Symbol&show3=Price&show4=D_Desc&show5=FCD&show6=FCP&show7=TV&show8=RV&show9=&col_ver=1"" },
    { ""id"": ""start-biggest-gainers"", ""kind"": ""toplist"", ""title"": ""Biggest Gainers"", ""note"": ""Biggest percent gainers on stocks that trade."",
      ""config"": ""form=1&sort=MaxFCP&count=20&MinPrice=2&MinRV=0.5&MinTV=20000&MinVol5D=100000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Biggest+Gainers&show0=D_Symbol&show1=Price&show2=FCD&show3=FCP&show4=TV&show5=RV&show6=RD&col_ver=1"" },
    { ""id"": ""start-biggest-losers"", ""kind"": ""toplist"", ""title"": ""Biggest Losers"", ""note"": ""Biggest percent losers on stocks that trade."",
      ""config"": ""form=1&sort=MinFCP&count=20&MinPrice=2&MinRV=0.5&MinTV=20000&MinVol5D=100000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Biggest+Losers&show0=D_Symbol&show1=Price&show2=FCD&show3=FCP&show4=TV&show5=RV&show6=RD&col_ver=1"" },
    { ""id"": ""start-up-gappers"", ""kind"": ""toplist"", ""title"": ""Up Gappers"", ""note"": ""The biggest gaps up."",
      ""config"": ""form=1&sort=MaxGUP&count=20&MinPrice=1&MinTV=2000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Up+Gappers&show0=D_Symbol&show1=Price&show2=TV&show3=GUP&show4=GUD&show5=EarningD&show6=QRevG&show7=Float&col_ver=1"" },
    { ""id"": ""start-down-gappers"", ""kind"": ""toplist"", ""title"": ""Down Gappers"", ""note"": ""The biggest gaps down."",
      ""config"": ""form=1&sort=MinGUP&count=20&MinPrice=1&MinTV=2000&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Down+Gappers&show0=D_Symbol&show1=Price&show2=TV&show3=GUP&show4=GUD&show5=EarningD&col_ver=1"" },
    { ""id"": ""start-relative-volume-leaders"", ""kind"": ""toplist"", ""title"": ""Relative Volume Leaders"", ""note"": ""Who is trading the most against a normal day."",
      ""config"": ""form=1&sort=MaxRV&count=20&MinPrice=1&MinRV=0.5&MinVol5D=150000&MaxPrice=500&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&WN=Relative+Volume+Leaders&show0=D_Symbol&show1=Price&show2=FCD&show3=TV&show4=RV&show5=RD&col_ver=1"" }
  ]
}";
        /// <summary>The server's copy of the same idea. When it has one, it wins.</summary>
        public static Func<string> ServerJson { get; set; }

        /// <summary>Today's live strategies for a door: the server's when it has any
        /// live, otherwise those from the built in list.</summary>
        public static List<StrategyPick> For(string kind)
        {
            // Hands off to the dated overload, which a caller can also call with a fixed date.
            return For(kind, Today());
        }

        public static List<StrategyPick> For(string kind, DateTime today)
        {
            // Both sources go through the same Read filter, so a server entry must pass the same
            // kind, hidden and live checks as a built-in one.
            var fromServer = Read(SafeServerJson(), kind, today);
            // The server list replaces the built-in one whole, and the two are never merged. An
            // empty server result, including one where no entry of this kind is live today, falls
            // through to the built-in list.
            if (fromServer.Count > 0) return fromServer;
            return Read(BuiltInJson, kind, today);
        }

        // "Today" is in the market's time zone, whatever this machine's clock is set to.
        private static DateTime Today()
        {
            // If the market-zone lookup throws, this machine's local date is used instead.
            try { return GuiEnvironment.GetNowInMarketTimeZone().Date; }
            catch (Exception) { return DateTime.Today; }
        }

        private static string SafeServerJson()
        {
            // A null delegate gives null through ?., and any exception the delegate throws is
            // caught and also becomes null.
            try { return ServerJson?.Invoke(); }
            catch (Exception) { return null; }
        }

        public static List<StrategyPick> Read(string json, string kind, DateTime today)
        {
            // A null parse result counts as an empty list. Kind is compared with case-sensitive
            // ordinal ==, so "Alert" would not match "alert". Entries flagged IsRecipeHidden and
            // those not LiveOn the given date are dropped, and ToList hands the caller a new list
            // on every call.
            return (StrategyPicks.Parse(json) ?? new List<StrategyPick>())
                .Where(p => p.Kind == kind && !p.IsRecipeHidden && p.LiveOn(today))
                .ToList();
        }
    }
}
