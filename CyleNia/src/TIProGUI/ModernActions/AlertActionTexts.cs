/*
 * Builds the words an alert window speaks. Template picks the kind's template, the rule builders
 * make a dictionary of tag values (DESCRIPTION, SYMBOL, PRICE, WINDOW_NAME and sometimes
 * STRATEGY_NAME), and Actions.GetTextToSpeak fills the template from that dictionary. AlertActions
 * does this for live rows, fills and trade events, and SampleSpeech does it for the card's preview
 * using fixed example values. Noun gives the word that ActionsCardRules.Summary puts in phrases
 * such as "says the whole announcement".
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ModernActions
{
    /// <summary>
    /// The strategy trade events that AiTradeDescription turns into words.
    /// </summary>
    public enum AiTradeEvent { NewTrade, Stopped, ReEntered, Exited }

    // The words an alert window speaks, and the rules those words are filled from.
    public static class AlertActionTexts
    {
        // The template that says the symbol alone.
        public const string SymbolOnly = "{SYMBOL}";

        // The strategy trade window's template when none other says more than the symbol.
        public const string AiTradeDefault = "{DESCRIPTION} {SYMBOL}";

        /// <summary>
        /// Used as WINDOW_NAME in the execution preview when no window name is given, in place of
        /// "this window".
        /// </summary>
        public const string ExecutionsWindowName = "executions grid";

        // What an alert is called in each kind of window.
        public static string Noun(AlertActionsFor kind)
        {
            // Kinds without a case here, including PriceAlert, EndOfCandle and MultiStrategy, are
            // all called "alert".
            switch (kind)
            {
                case AlertActionsFor.AiTrade:
                    return "announcement";
                case AlertActionsFor.Execution:
                    return "order";
                default:
                    return "alert";
            }
        }

        // The template each kind of window speaks, falling back to the default template,
        // and to the symbol alone where that is empty too.
        public static string Template(AlertActionsFor kind)
        {
            string template;
            switch (kind)
            {
                case AlertActionsFor.EndOfCandle:
                    template = GuiEnvironment.RBI_GBIWindowAlertTemplate;
                    break;
                case AlertActionsFor.AiTrade:
                    template = GuiEnvironment.StrategyTradeWindowAlertTemplate;
                    break;
                case AlertActionsFor.Execution:
                    template = GuiEnvironment.ExecutionsGridAlertTemplate;
                    break;
                case AlertActionsFor.PriceAlert:
                    template = GuiEnvironment.PriceAlertAlertTemplate;
                    break;
                case AlertActionsFor.MultiStrategy:
                    template = GuiEnvironment.MultiStrategyWindowAlertTemplate;
                    break;
                default:
                    template = GuiEnvironment.AlertWindowAlertTemplate;
                    break;
            }
            // The strategy trade window treats a blank template or a bare "{SYMBOL}" as unset.
            // Either way it uses AiTradeDefault, so a new trade reads, for example, "New Holly
            // long trade AAPL".
            if (kind == AlertActionsFor.AiTrade)
            {
                string chosen = string.IsNullOrWhiteSpace(template) ? GuiEnvironment.DefaultAlertTemplate : template;
                // The symbol-only check trims the template and ignores case, so " {symbol} " also
                // falls through to AiTradeDefault.
                if (string.IsNullOrWhiteSpace(chosen)
                        || string.Equals(chosen.Trim(), SymbolOnly, StringComparison.OrdinalIgnoreCase))
                    return AiTradeDefault;
                return chosen;
            }
            // Other kinds test only for empty, so a template of spaces is returned as it is. An
            // empty template goes to the default template, and if that is empty too, to the symbol
            // alone.
            if (!string.IsNullOrEmpty(template))
                return template;
            return string.IsNullOrEmpty(GuiEnvironment.DefaultAlertTemplate)
                ? SymbolOnly
                : GuiEnvironment.DefaultAlertTemplate;
        }

        public static string AiTradeDescription(AiTradeEvent what, bool isLong)
        {
            switch (what)
            {
                case AiTradeEvent.Stopped:
                    return "Holly stopped out";
                case AiTradeEvent.ReEntered:
                    return "Holly re-entered";
                case AiTradeEvent.Exited:
                    return "Holly exited";
                default:
                    // NewTrade is the only event whose words depend on isLong.
                    return isLong ? "New Holly long trade" : "New Holly short trade";
            }
        }

        /// <summary>
        /// Null symbol, strategy and window names become empty strings, so the template always
        /// finds a value for each of these tags.
        /// </summary>
        public static Dictionary<string, string> AiTradeRules(AiTradeEvent what, bool isLong, string symbol,
            double price, string strategyName, string windowName)
        {
            return new Dictionary<string, string>
            {
                { "DESCRIPTION", AiTradeDescription(what, isLong) },
                { "SYMBOL", symbol ?? "" },
                { "PRICE", price.ToString() },
                { "WINDOW_NAME", windowName ?? "" },
                { "STRATEGY_NAME", strategyName ?? "" }
            };
        }

        public static Dictionary<string, string> PriceAlertRules(string symbol, double price, bool isLong, string windowName)
        {
            return new Dictionary<string, string>
            {
                { "SYMBOL", symbol ?? "" },
                { "DESCRIPTION", "Price " + price.ToString("0.00") + " has been reached from " + (isLong ? "below" : "above") },
                { "WINDOW_NAME", windowName ?? "" },
                { "PRICE", price.ToString() }
            };
        }

        public static Dictionary<string, string> ExecutionRules(string direction, string symbol, double price, string windowName)
        {
            return new Dictionary<string, string>
            {
                { "DESCRIPTION", direction + " execution order" },
                { "SYMBOL", symbol ?? "" },
                { "PRICE", price.ToString() },
                { "WINDOW_NAME", windowName ?? "" }
            };
        }

        // The rules for one alert row: its shortened description, or the alert name where
        // it has none.
        public static Dictionary<string, string> Rules(RowData data, string alertName, string windowName,
            string strategyName, AlertActionsFor kind)
        {
            // The full description passes through Shorten first, and only a blank result falls
            // back to the alert name.
            string description = Shorten(data.GetAsString("c_D_Desc", ""), kind);
            if (string.IsNullOrWhiteSpace(description))
                description = alertName ?? "";
            // End-of-candle rows take their price from the "entry" column. Every other kind reads
            // the price through CommonAlertFields.
            double price = kind == AlertActionsFor.EndOfCandle
                ? data.GetAsDouble("entry", 0)
                : CommonAlertFields.GetPrice(data, 0);
            Dictionary<string, string> rules = new Dictionary<string, string>
            {
                { "DESCRIPTION", description },
                { "PRICE", price.ToString() },
                { "SYMBOL", CommonAlertFields.GetSymbol(data, "") ?? "" },
                { "WINDOW_NAME", windowName ?? "" }
            };
            // Only the multi-strategy window gets a STRATEGY_NAME tag, so other kinds have no
            // value for it.
            if (kind == AlertActionsFor.MultiStrategy)
                rules["STRATEGY_NAME"] = strategyName ?? "";
            return rules;
        }

        // The description up to its first sentence; in the alert window up to a colon first.
        public static string Shorten(string description, AlertActionsFor kind)
        {
            if (string.IsNullOrEmpty(description))
                return "";
            // In the alert window, "Running up now: 3 times. Strong" becomes "Running up now", and
            // the period is never looked at. A colon at position 0 does not count, so the text is
            // cut at the period instead.
            if (kind == AlertActionsFor.Alert)
            {
                int colon = description.IndexOf(":", StringComparison.Ordinal);
                if (colon > 0)
                    return description.Substring(0, colon);
            }
            int period = description.IndexOf(".", StringComparison.Ordinal);
            // A period at position 0 is also ignored, so the description is then returned whole.
            return period > 0 ? description.Substring(0, period) : description;
        }

        // Example rules for the card's preview of what a window would say.
        public static Dictionary<string, string> SampleRules(AlertActionsFor kind, string windowName)
        {
            string name = string.IsNullOrWhiteSpace(windowName) ? "this window" : windowName;
            // Each kind gets rules shaped like its live ones, and every kind uses AAPL at 189.2.
            // Unnamed windows show up as "this window".
            if (kind == AlertActionsFor.PriceAlert)
                return PriceAlertRules("AAPL", 189.2, true, name);
            if (kind == AlertActionsFor.Execution)
                return ExecutionRules("Buy", "AAPL", 189.2,
                    string.IsNullOrWhiteSpace(windowName) ? ExecutionsWindowName : windowName);
            if (kind == AlertActionsFor.AiTrade)
                return AiTradeRules(AiTradeEvent.NewTrade, true, "AAPL", 189.2, "your strategy", name);
            // The end-of-candle preview builds its rules directly here rather than through Rules,
            // because Rules needs a real row.
            if (kind == AlertActionsFor.EndOfCandle)
                return new Dictionary<string, string>
                {
                    { "DESCRIPTION", "RBI" },
                    { "PRICE", "189.2" },
                    { "SYMBOL", "AAPL" },
                    { "WINDOW_NAME", name }
                };
            Dictionary<string, string> rules = new Dictionary<string, string>
            {
                { "DESCRIPTION", "Running up now" },
                { "PRICE", "189.2" },
                { "SYMBOL", "AAPL" },
                { "WINDOW_NAME", name }
            };
            // The preview adds STRATEGY_NAME for the multi-strategy window only, as Rules does.
            if (kind == AlertActionsFor.MultiStrategy)
                rules["STRATEGY_NAME"] = "your strategy";
            return rules;
        }

        public static string SampleSpeech(Actions settings, AlertActionsFor kind, string windowName)
        {
            try
            {
                // The preview uses the same Template and GetTextToSpeak path as live
                // announcements, so it shows what the window would actually say.
                return settings.GetTextToSpeak(Template(kind), SampleRules(kind, windowName));
            }
            catch (Exception)
            {
                // If filling the template fails, the preview falls back to the sample symbol, the
                // same way AlertActions.Say falls back to a row's SYMBOL.
                return "AAPL";
            }
        }
    }
}
