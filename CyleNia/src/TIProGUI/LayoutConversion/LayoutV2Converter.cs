/*
 * Rewrites the WINDOW children of a saved layout node in place and records one outcome per window
 * in a report. Convert takes a snapshot of the direct WINDOW children and hands each one to
 * ConvertOne. ConvertOne checks a fixed order of cases: a dock with no look, a hidden Symbol Lists
 * window, a channel bar page, a classic welcome page, a type in the conversion table, and finally
 * the kept categories. A convertible type goes through ConvertWindow to a per-type builder, which
 * creates a fresh WINDOW in the same document, copies chosen attributes and deep clones of
 * children such as BASE and ACTIONS, and appends notes; ConvertOne then swaps it in for the
 * original. An exception inside a builder keeps that one window unchanged, while any other
 * exception stops the walk and sets the report's Failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.MultiStrategyV2;
using CyleNia.TIProGUI.PriceAlertsV2;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.LayoutConversion
{
    /// <summary>
    /// Rewrites the window list of a saved layout from the classic windows to their v2
    /// counterparts, in memory, and returns what was converted, what was kept, and what
    /// is worth checking.
    /// </summary>
    public static class LayoutV2Converter
    {
        // FORM_TYPE of the classic window -> the FORM_TYPE of its v2 counterpart.
        private static readonly Dictionary<string, string> Converted = new Dictionary<string, string>
        {
            { "ALERT_WINDOW", "ALERT_WINDOW_V2" },
            { "TOP_LIST_WINDOW", "TOP_LIST_WINDOW_V2" },
            { "MULTI_STRATEGY_WINDOW", "MULTI_STRATEGY_WINDOW_V2" },
            { "CHART", "CHART_WINDOW_V2" },
            { "SYMBOL_LIST_WINDOW", "SYMBOL_LIST_EDITOR_WINDOW_V2" },
            { "LIMIT_ALERTS_FORM", "PRICE_ALERTS_WINDOW_V2" },
            { "SINGLE_STOCK_WINDOW", "SINGLE_STOCK_WINDOW_V2" },
            { "SINGLE_STOCK_DOCK_WINDOW", "SINGLE_STOCK_WINDOW_V2" },
            { "REAL_TIME_STOCK_RACE_WINDOW", "NEXTGEN_STOCK_RACE_WINDOW" },
            { "COMPARE_COUNT_WINDOW", "COMPARE_COUNT_WINDOW_V2" },
            { "AI_ASSISTANT_WINDOW", "AI_ASSISTANT_WINDOW_V2" },
            { "AI_FORM", "AI_STRATEGY_WINDOW_V2" },
            { "STRATEGY_TRADES_FORM", "AI_TRADES_WINDOW_V2" },
            { "END_OF_CANDLE", "END_OF_CANDLE_WINDOW_V2" },
        };

        // Classic window kinds with a v2 counterpart of the same name (the plain new version).
        private static readonly Dictionary<string, string> SameName = new Dictionary<string, string>
        {
            { "DOCK_PANEL_FORM", "a dock saved without a look note opens as a Dock Window v2 in this build, with the same panes and tabs, so there is nothing to convert" },
            { "EXTERNAL_LINKING", "the External Linking window of this build shows the v2 screen under the same type name, so there is nothing to convert" },
            { "MAIN_FORM", "the main window itself (its position and size); the v2 toolbar is part of it, not a separate window" },
        };

        /// <summary>
        /// Classic types deliberately left in the layout, each with the sentence the report gives
        /// as the reason. ConvertOne checks this table after the conversion table and before the
        /// already-v2 and same-name checks, so a listed type not claimed by an earlier check is
        /// reported as kept on purpose.
        /// </summary>
        private static readonly Dictionary<string, string> OnPurpose = new Dictionary<string, string>
        {
            { "TRADING_STRATEGY_GRID", "Brokerage Plus ver2 is a different window with its own strategies, tabs and accounts; the classic window's trading strategies and Money Machine settings cannot be carried by renaming it, and replacing a window that holds trading settings with an empty one is not something to do silently. Left as it is." },
        };

        // What the report calls each classic window, by its FORM_TYPE.
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "ALERT_WINDOW", "Alert window" },
            { "TOP_LIST_WINDOW", "Top list" },
            { "MULTI_STRATEGY_WINDOW", "Multi-Strategy window" },
            { "CHART", "Chart" },
            { "SYMBOL_LIST_WINDOW", "Symbol Lists" },
            { "LIMIT_ALERTS_FORM", "Price Alerts" },
            { "SINGLE_STOCK_WINDOW", "Single Stock" },
            { "SINGLE_STOCK_DOCK_WINDOW", "Single Stock" },
            { "REAL_TIME_STOCK_RACE_WINDOW", "Stock Race" },
            { "COMPARE_COUNT_WINDOW", "Compare Count" },
            { "AI_ASSISTANT_WINDOW", "AI Assistant" },
            { "AI_FORM", "Premium AI Strategy" },
            { "STRATEGY_TRADES_FORM", "Strategy Trades" },
            { "TRADING_STRATEGY_GRID", "Brokerage Plus" },
            { "DOCK_PANEL_FORM", "Dock" },
            { "EXTERNAL_LINKING", "External Linking" },
            { "MAIN_FORM", "Main window" },
            { "END_OF_CANDLE", "Premium RBI and GBI" },
        };

        // The classic chart's TIMEFRAME -> the v2 chart's MINUTES.
        private static readonly Dictionary<string, int> Minutes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "OneMinute", 1 },
            { "TwoMinute", 2 },
            { "ThreeMinute", 3 },
            { "FiveMinute", 5 },
            { "TenMinute", 10 },
            { "FifteenMinute", 15 },
            { "ThirtyMinute", 30 },
            { "SixtyMinute", 60 },
            { "Daily", 0 },
            { "Weekly", 10080 },
            { "Monthly", 43200 },
        };

        // The titles the bundled UI uses for the classic windows.
        public static string NameOf(string formType)
        {
            string name;
            // A null type skips the lookup, because Dictionary.TryGetValue throws on a null key.
            if (formType != null && Names.TryGetValue(formType, out name)) return name;
            // Any other type is turned into words: every "_V2" is dropped, underscores become
            // spaces and the text is lower-cased, e.g. "FOO_BAR_V2" becomes "foo bar".
            string words = (formType ?? "").Replace("_V2", "").Replace('_', ' ').Trim().ToLowerInvariant();
            // Only the first letter is raised again, so "foo bar" reads "Foo bar". A null or blank
            // type, or one that was only "_V2", comes out as "Window".
            return words.Length == 0 ? "Window" : char.ToUpperInvariant(words[0]) + words.Substring(1);
        }

        /// <summary>
        /// These are the keys of the conversion table, that is the classic FORM_TYPEs that get a v2
        /// replacement; Keys is a live view of the static dictionary rather than a copy.
        /// </summary>
        public static IEnumerable<string> ConvertedTypes { get { return Converted.Keys; } }

        /// <summary>
        /// The layout, converted: its WINDOW elements are rewritten in place, and the
        /// report tells what happened to each.
        /// </summary>
        public static LayoutConversionReport Convert(XmlNode layout, string origin)
        {
            // The report is created before anything can fail, so every path, the catch included,
            // returns it with whatever outcomes were added so far.
            var report = new LayoutConversionReport(origin);
            try
            {
                // A document node is its own owner; for any other node the owning document is
                // used, because the new WINDOW elements must come from the same document to
                // replace the old ones.
                XmlDocument doc = (layout as XmlDocument) ?? (layout == null ? null : layout.OwnerDocument);
                if (layout == null || doc == null)
                {
                    // A null layout yields a report with Failure set and no outcomes.
                    report.Failure = "there was no layout to read";
                    return report;
                }
                // Only direct children named WINDOW are taken, and they are copied to a list
                // first, so the loop walks a fixed set even while ConvertOne swaps elements of
                // layout.
                List<XmlElement> windows = layout.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "WINDOW").ToList();
                // Windows are numbered from 1 in document order, and each outcome carries that
                // number.
                for (int i = 0; i < windows.Count; i++)
                    report.Add(ConvertOne(doc, layout, windows[i], i + 1));
            }
            catch (Exception ex)
            {
                // An exception raised outside a single builder stops the walk. Windows already
                // handled stay rewritten in the document and listed in the report, later ones are
                // not visited, and Failure records the exception type and message.
                report.Failure = ex.GetType().Name + ": " + ex.Message;
            }
            return report;
        }

        /// <summary>
        /// Decides what happens to one window. Each branch returns, so the first matching case wins
        /// and the order of the checks below decides the outcome.
        /// </summary>
        private static WindowOutcome ConvertOne(XmlDocument doc, XmlNode root, XmlElement w, int number)
        {
            // A missing FORM_TYPE reads as the empty string, not null, so an untyped window that
            // no earlier check claims ends as KeptNoCounterpart named "Window".
            string type = w.GetAttribute("FORM_TYPE");
            // Name, label and CurrentType start from the classic window and are overwritten by the
            // branches that change the type; Reason starts empty, so converted outcomes carry
            // none.
            var o = new WindowOutcome(number, type) { Name = NameOf(type), CurrentType = type, Label = LabelOf(w, type), Reason = "" };

            // A dock saved without a look note (FORM_TYPE DOCK_PANEL_FORM) gets the modern
            // look, which opens it as a Dock Window v2.
            string onPurpose;
            // A dock whose LAYOUT child is missing or whose look reads as non-zero falls out of
            // this block and, unless a later check claims it, lands in SameName as
            // KeptNothingToConvert.
            if (type == "DOCK_PANEL_FORM")
            {
                XmlElement lay = Child(w, "LAYOUT");
                // Only the value 0 from DockLooks.FromLayoutText triggers the change. The existing
                // element is edited in place, so the dock keeps its panes and tabs and needs no
                // replacement.
                if (lay != null && DockLooks.FromLayoutText(lay.GetAttribute("LOOK")) == 0)
                {
                    // The look is written back in the dock's own LAYOUT text form, as returned by
                    // DockLooks.ToLayoutText for the Modern look.
                    lay.SetAttribute("LOOK", DockLooks.ToLayoutText(DockLook.Modern));
                    o.Kind = WindowOutcomeKind.Converted;
                    o.Notes.Add("carried: the panes, the tabs and where each window sits in them");
                    o.Notes.Add("the dock was saved as a classic dock (it was made from a classic menu item); it opens as a Dock Window v2, the same dock in the v2 themes");
                    return o;
                }
            }

            // Only a visible Symbol Lists window is worth converting: a v2 editor made from
            // a hidden one would open a window nobody asked to see.
            if (type == "SYMBOL_LIST_WINDOW" && IsHiddenSymbolList(w))
            {
                // This runs before the conversion table because ConvertWindow returns null for a
                // hidden Symbol Lists window, and that result would otherwise be reported as
                // KeptThisOne.
                o.Kind = WindowOutcomeKind.KeptNothingToConvert;
                o.Reason = "hidden Symbol Lists window (Visible=False): nothing on the screen to convert, and a v2 editor made from it would open a window nobody asked to see";
                return o;
            }

            // The match is by FORM_TYPE or by the page the window shows, so a channel bar page
            // saved under another type is caught here before the type tables are consulted.
            if (type == "CHANNEL_BAR" || ChannelV2Windows.IsChannelBarPage(w))
            {
                // ChannelV2Windows.PutNewBar receives the root and the document and makes the
                // layout edit itself; this method only fills in the outcome.
                ChannelV2Windows.PutNewBar(root, doc, w);
                o.Name = "Channel Bar";
                o.Kind = WindowOutcomeKind.Converted;
                o.CurrentType = "CHANNEL_BAR_V2";
                o.Notes.Add("carried: its place and size, and the dock tab it is in");
                o.Notes.Add("not carried: the old bar's web page (the new Channel Bar has its own list of channels, and your own channels stay in it)");
                return o;
            }
            if (IsClassicWelcomePage(w))
            {
                // Renaming FORM_TYPE is enough here: the element keeps all its other attributes
                // and children, its placement among them.
                w.SetAttribute("FORM_TYPE", "WELCOME_SCREEN_V2");
                o.Name = "Welcome Screen";
                o.Kind = WindowOutcomeKind.Converted;
                o.CurrentType = "WELCOME_SCREEN_V2";
                o.Notes.Add("carried: its place and size, and the dock tab it is in");
                return o;
            }

            // Builders may throw. The exception is turned into the kept reason, so one bad window
            // does not stop the rest of the layout from converting.
            if (Converted.ContainsKey(type))
            {
                XmlElement replacement = null; string why = null; var notes = new List<string>();
                try { replacement = ConvertWindow(doc, w, type, notes, out why); }
                catch (Exception ex) { why = "conversion failed (" + ex.GetType().Name + ": " + ex.Message + ")"; replacement = null; }
                if (replacement != null)
                {
                    // The new element takes the old one's position among the layout's children.
                    // The old one is detached but stays readable, and the check below relies on
                    // that.
                    root.ReplaceChild(replacement, w);
                    o.Kind = WindowOutcomeKind.Converted;
                    // CurrentType comes from the table, not from the built element, so the table
                    // and the type each builder passes to New must agree.
                    o.CurrentType = Converted[type];
                    // Preserved settings, distinct from the window itself being v2 already.
                    o.SavedByV2Window = WasSavedByAV2Window(w, type);
                    // The builder's notes are copied only on success; on failure they are dropped
                    // together with the partly built element.
                    o.Notes.AddRange(notes);
                    return o;
                }
                // On this path the original element stays untouched in the layout.
                o.Kind = WindowOutcomeKind.KeptThisOne;
                // why is null when the builder returned null without giving a reason, e.g. in the
                // default case of ConvertWindow, so the report still says "not converted".
                o.Reason = why ?? "not converted";
                return o;
            }

            // The remaining cases do not edit the layout; they only classify the window, checked
            // in this order.
            if (OnPurpose.TryGetValue(type, out onPurpose))
            {
                o.Kind = WindowOutcomeKind.KeptOnPurpose;
                o.Reason = onPurpose;
            }
            else if (IsAlreadyV2(type))
            {
                // For example, "CHART_WINDOW_V2" ends with "_V2", so running the converter again
                // over an already converted layout reports such windows here.
                o.Kind = WindowOutcomeKind.KeptAlreadyV2;
                o.Reason = "already a v2 window";
            }
            else if (SameName.TryGetValue(type, out onPurpose))
            {
                // The reason text comes from SameName, through the reused onPurpose variable.
                o.Kind = WindowOutcomeKind.KeptNothingToConvert;
                o.Reason = onPurpose;
            }
            else
            {
                // Everything left ends here, unknown and empty types included.
                o.Kind = WindowOutcomeKind.KeptNoCounterpart;
                o.Reason = "no v2 counterpart";
            }
            return o;
        }

        /// <summary>
        /// Whether a v2 window saved this item: it has a V2_SETTINGS child, or it is of the
        /// alert window family and lacks the SMALL_BORDERS key.
        /// </summary>
        public static bool WasSavedByAV2Window(XmlElement w, string type)
        {
            // A null element counts as not saved by a v2 window.
            if (w == null) return false;
            // V2_SETTINGS is looked for only among direct children.
            if (Child(w, "V2_SETTINGS") != null) return true;
            // For the three alert-family types, a missing SMALL_BORDERS alone is taken as the
            // sign. For example, a TOP_LIST_WINDOW with neither SMALL_BORDERS nor V2_SETTINGS
            // returns true, while other types need V2_SETTINGS.
            return (type == "ALERT_WINDOW" || type == "TOP_LIST_WINDOW" || type == "MULTI_STRATEGY_WINDOW")
                   && !w.HasAttribute("SMALL_BORDERS");
        }

        public static bool IsClassicWelcomePage(XmlElement w)
        {
            // A missing URL or TITLE reads as empty and just fails its own test. Both tests ignore
            // case, and the title is trimmed first, so " welcome screen " matches.
            return w != null
                && w.GetAttribute("FORM_TYPE") == "WELCOME_SCREEN"
                && !ChannelV2Windows.IsChannelBarPage(w)
                && (w.GetAttribute("URL").IndexOf("welcomescreen", StringComparison.OrdinalIgnoreCase) >= 0
                    || string.Equals(w.GetAttribute("TITLE").Trim(), "Welcome Screen", StringComparison.OrdinalIgnoreCase));
        }

        // The Symbol Lists window, saved with its base window hidden (or without one).
        private static bool IsHiddenSymbolList(XmlElement w)
        {
            // A Symbol Lists window with no BASE child also counts as hidden.
            XmlElement b = Child(w, "BASE");
            // Visible must be "True" (in any case) for the window to count as shown; a missing
            // value or one like "1" counts as hidden.
            return b == null || !IsTrue(b.GetAttribute("Visible"));
        }

        // What the report calls the window beyond its title: a chart's symbol, a strategy
        // window's name, a dock's title, an alert window's complete configured name.
        private static string LabelOf(XmlElement w, string type)
        {
            // The label is empty for every type not listed, and for listed types whose attribute
            // is missing.
            switch (type)
            {
                case "CHART":
                case "SINGLE_STOCK_WINDOW":
                case "SINGLE_STOCK_DOCK_WINDOW": return A(w, "SYMBOL") ?? "";
                case "MULTI_STRATEGY_WINDOW": return A(w, "WINDOW_NAME") ?? "";
                case "DOCK_PANEL_FORM": return A(w, "FORM_TITLE") ?? "";
                case "END_OF_CANDLE": return A(w, "WINDOW_NAME") ?? "";
                case "TOP_LIST_WINDOW":
                // Alert and top list windows take their label from their CONFIG string, through
                // WindowNames.Configured.
                case "ALERT_WINDOW": return ConfiguredName(A(w, "CONFIG"));
                default: return "";
            }
        }

        private static string ConfiguredName(string config)
        {
            // Any exception from the name reader, or a null result, gives an empty label, so a
            // malformed or missing CONFIG does not stop the report.
            try { return WindowNames.Configured(config) ?? ""; }
            catch (Exception) { return ""; }
        }

        // --- One window ----------------------------------------------------

        private static XmlElement ConvertWindow(XmlDocument doc, XmlElement w, string type, List<string> notes, out string why)
        {
            // why stays null in every case except the hidden Symbol Lists one, so for other null
            // results ConvertOne falls back to its own text.
            why = null;
            switch (type)
            {
                case "ALERT_WINDOW": return Alert(doc, w, notes);
                case "TOP_LIST_WINDOW": return TopList(doc, w, notes);
                case "MULTI_STRATEGY_WINDOW": return MultiStrategy(doc, w, notes);
                case "CHART": return Chart(doc, w, notes);
                case "LIMIT_ALERTS_FORM": return PriceAlerts(doc, w, notes);
                // Both classic Single Stock kinds go through the same builder and become
                // SINGLE_STOCK_WINDOW_V2.
                case "SINGLE_STOCK_WINDOW": case "SINGLE_STOCK_DOCK_WINDOW": return SingleStock(doc, w, notes);
                case "REAL_TIME_STOCK_RACE_WINDOW": return Race(doc, w, notes);
                case "COMPARE_COUNT_WINDOW": return CompareCount(doc, w, notes);
                case "AI_ASSISTANT_WINDOW":
                    // Placed keeps only the connection, the link channel and BASE. The last
                    // argument is the sentence reported as lost; here it names the saved help
                    // type, or "default" when none was saved.
                    return Placed(doc, w, "AI_ASSISTANT_WINDOW_V2", notes,
                        "the AI help type (" + (A(w, "AI_HELP_TYPE") ?? "default") + ") has no place in the v2 assistant, which starts from its own launch settings");
                case "AI_FORM":
                    return Placed(doc, w, "AI_STRATEGY_WINDOW_V2", notes,
                        "the classic strategy window's sort, filters, columns and segment: the v2 window has its own panels and settings");
                case "END_OF_CANDLE": return EndOfCandle(doc, w, notes);
                case "STRATEGY_TRADES_FORM":
                    return Placed(doc, w, "AI_TRADES_WINDOW_V2", notes,
                        "the classic trades window's sort, filters, columns, history mode and splitters: the v2 window has its own panels and settings");
                case "SYMBOL_LIST_WINDOW":
                {
                    XmlElement baseChild = Child(w, "BASE");
                    // A hidden window returns null with a reason, which ConvertOne reports as
                    // KeptThisOne.
                    if (IsHiddenSymbolList(w))
                    {
                        why = "hidden Symbol Lists window (Visible=False): converting it would open a v2 editor window nobody asked to see";
                        return null;
                    }
                    XmlElement r = New(doc, "SYMBOL_LIST_EDITOR_WINDOW_V2");
                    // CONNECTION is always written, as the empty string when the classic window
                    // had none.
                    Put(r, "CONNECTION", w.HasAttribute("CONNECTION") ? w.GetAttribute("CONNECTION") : "");
                    // baseChild is not null here, because a missing BASE counts as hidden above,
                    // so Clone always receives an element.
                    Append(r, Clone(baseChild));
                    notes.Add("carried: its place and size (the classic Symbol Lists window held only that; the v2 editor edits the account's lists on the server)");
                    return r;
                }
                default: return null;
            }
        }

        // Alert window: CONFIG is the strategy, BASE the position/size, ODDSMAKER the
        // OddsMaker settings, ACTIONS the pop-up/sound/voice they have in common, and
        // SYMBOL_REPEAT the "don't repeat for N minutes" toggle.
        private static XmlElement Alert(XmlDocument doc, XmlElement w, List<string> notes)
        {
            var r = New(doc, "ALERT_WINDOW_V2");
            // CONFIG and CONNECTION are always written, empty when missing, so the new element has
            // both keys.
            Put(r, "CONFIG", A(w, "CONFIG") ?? "");
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            // When grouping/sorting is on, the repeat interval is not carried; the group sort
            // settings are read instead.
            bool grouped = IsTrue(A(w, "SORTING_ENABLED"));
            XmlElement repeat = Child(w, "SYMBOL_REPEAT");
            // Example: with SORTING_ENABLED absent and SYMBOL_REPEAT IS_CHECKED="True",
            // TIME_INTERVAL="5", the result is NO_REPEAT_MINUTES="5". With IS_CHECKED="False", or
            // with grouping on, nothing is written.
            if (!grouped && repeat != null && IsTrue(A(repeat, "IS_CHECKED")) && A(repeat, "TIME_INTERVAL") != null)
                Put(r, "NO_REPEAT_MINUTES", A(repeat, "TIME_INTERVAL"));
            PutLinkChannel(r, w);
            if (A(w, "SYMBOL_PLUS_LAYOUT") != null) Put(r, "SYMBOL_PLUS_LAYOUT", A(w, "SYMBOL_PLUS_LAYOUT"));
            if (grouped)
            {
                XmlElement gs = Child(w, "GROUP_SORT_BY");
                string by = gs == null ? null : A(gs, "SORTBY");
                if (!string.IsNullOrEmpty(by))
                {
                    Put(r, "SORT_COLUMN", by);
                    // Only "Descending", in any case, gives "True"; a missing or different
                    // SORTTYPE gives "False".
                    Put(r, "SORT_DESCENDING", string.Equals(A(gs, "SORTTYPE"), "Descending", StringComparison.OrdinalIgnoreCase) ? "True" : "False");
                    string mode = A(gs, "GROUPTYPE");
                    // Any other GROUPTYPE, a missing one included, leaves SORT_GROUPING unset.
                    if (mode == "KeepNewest" || mode == "KeepOldest" || mode == "KeepAll") Put(r, "SORT_GROUPING", mode);
                }
                else notes.Add("not carried: the classic window had grouping/sorting switched on without a sort column that could be read");
            }
            // Despite its name, this variable holds the BASE placement child; it is cloned deep,
            // so the classic element keeps its own copy.
            XmlElement config = Child(w, "BASE");
            if (config != null) Append(r, Clone(config));
            XmlElement odds = Child(w, "ODDSMAKER");
            if (odds != null) Append(r, Clone(odds));
            XmlElement actions = Child(w, "ACTIONS");
            if (actions != null) Append(r, Clone(actions));
            // The carried list is built from what was actually written to r, so a repeat interval
            // or sort column that was not carried is left out of the note.
            notes.Add("carried: the strategy (CONFIG), connection, position and size, link channel, OddsMaker settings"
                + (A(r, "NO_REPEAT_MINUTES") != null ? ", \"don't repeat for " + A(r, "NO_REPEAT_MINUTES") + " minutes\"" : "")
                + (A(r, "SORT_COLUMN") != null ? ", sort by " + A(r, "SORT_COLUMN") : "")
                + (actions != null ? ", the sound/voice/pop-up choice (ACTIONS)" : ""));
            // The v2 settings are copied after the classic data, so any attribute they share with
            // it is written last.
            CarryV2Settings(w, r, notes);
            // This always adds the note about the classic look being lost.
            LostAlertLike(w, notes);
            return r;
        }

        // What a v2 window saved as its own settings (V2_SETTINGS, its child) is worth
        // keeping when a classic window of its type is converted: the speed it was
        // showing, and the width of each column.
        private static void CarryV2Settings(XmlElement w, XmlElement v, List<string> notes, bool hasSpeed = true)
        {
            // Nothing is carried when the classic window has no V2_SETTINGS child.
            XmlElement kept = Child(w, "V2_SETTINGS");
            if (kept == null) return;
            // With hasSpeed false, the saved speed is not read at all: AlertSpeedSettings.Live is
            // used instead, and it is written only if it reports IsPaced.
            AlertSpeedSettings speed = hasSpeed ? AlertSpeedSettings.Load(kept) : AlertSpeedSettings.Live;
            if (speed.IsPaced)
            {
                speed.Save(v);
                notes.Add("carried: the speed of the list (" + speed.Describe() + "), which the v2 window that saved this item kept");
            }
            // Column widths are carried for every caller, whether or not speed is read; an empty
            // set writes nothing.
            var widths = AlertSavedColumnWidths.Load(kept);
            if (widths.Count > 0)
            {
                AlertSavedColumnWidths.Save(v, widths);
                // The note uses the singular only for exactly one column, e.g. "the widths of 1
                // column" but "the widths of 3 columns".
                notes.Add("carried: the widths of " + widths.Count + (widths.Count == 1 ? " column" : " columns") + ", which the v2 window that saved this item kept");
            }
        }

        // Top list: CONFIG is the list, BASE the placement, V2_SETTINGS the v2 window's
        // own settings when a v2 window saved it.
        private static XmlElement TopList(XmlDocument doc, XmlElement w, List<string> notes)
        {
            var r = New(doc, "TOP_LIST_WINDOW_V2");
            // As in the alert window, CONFIG and CONNECTION are always written, and optional keys
            // only when present.
            Put(r, "CONFIG", A(w, "CONFIG") ?? "");
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            PutLinkChannel(r, w);
            if (A(w, "SYMBOL_PLUS_LAYOUT") != null) Put(r, "SYMBOL_PLUS_LAYOUT", A(w, "SYMBOL_PLUS_LAYOUT"));
            // TREEMAP is written only as "True"; a false or missing SHOW_TREEMAP_CHART writes
            // nothing.
            if (IsTrue(A(w, "SHOW_TREEMAP_CHART"))) Put(r, "TREEMAP", "True");
            // Both the switch and a non-empty code are needed; LOCALSORTENABLED="True" with
            // LOCALSORTCODE="" carries no sort.
            if (IsTrue(A(w, "LOCALSORTENABLED")) && !string.IsNullOrEmpty(A(w, "LOCALSORTCODE")))
            {
                Put(r, "SORT_COLUMN", A(w, "LOCALSORTCODE"));
                Put(r, "SORT_DESCENDING", string.Equals(A(w, "LOCALSORTTYPE"), "Descending", StringComparison.OrdinalIgnoreCase) ? "True" : "False");
            }
            XmlElement config = Child(w, "BASE");
            if (config != null) Append(r, Clone(config));
            notes.Add("carried: the list (CONFIG, which holds the time frame and the count), connection, position and size, link channel"
                + (A(r, "TREEMAP") != null ? ", treemap view on" : "")
                + (A(r, "SORT_COLUMN") != null ? ", sort by " + A(r, "SORT_COLUMN") : ""));
            // The classic score cylinder is written under the same attribute names. An empty code
            // or threshold is left out, and the note names only what was written.
            if (IsTrue(A(w, "SCORE_CYLINDER_SHOWN")))
            {
                string scorer = A(w, "SCORE_CYLINDER_CODE");
                string threshold = A(w, "SCORE_CYLINDER_THRESHOLD");
                Put(r, "SCORE_CYLINDER_SHOWN", "True");
                if (!string.IsNullOrEmpty(scorer)) Put(r, "SCORE_CYLINDER_CODE", scorer);
                if (!string.IsNullOrEmpty(threshold)) Put(r, "SCORE_CYLINDER_THRESHOLD", threshold);
                notes.Add("carried: the score cylinder, now the score bar"
                    + (string.IsNullOrEmpty(scorer) ? "" : " on " + scorer)
                    + (string.IsNullOrEmpty(threshold) ? "" : " at " + threshold));
            }
            // This note is added unconditionally, whether or not the classic window had any colors
            // or widths set.
            notes.Add("not carried (v2 has its own look): the classic colors, small borders, text headers, column order/widths and per-column colors");
            // Top lists take column widths from V2_SETTINGS but not a saved speed.
            CarryV2Settings(w, r, notes, hasSpeed: false);
            // This runs after the classic score cylinder attributes were put, so whatever
            // ScoreCylinderSettings.Save writes to the same attributes replaces them.
            CarryTopListViews(w, r, notes);
            return r;
        }

        // What the top list's V2_SETTINGS child holds when a v2 window saved it: the
        // window's own treemap choices, and whether the Race view was showing.
        private static void CarryTopListViews(XmlElement w, XmlElement v, List<string> notes)
        {
            XmlElement s = Child(w, "V2_SETTINGS");
            // This is the same V2_SETTINGS child CarryV2Settings reads; if it is absent there is
            // nothing to add.
            if (s == null) return;
            TreemapSettings t = TreemapSettings.Load(s);
            // Only non-default treemap settings are written. The note says "scatter" when Scatter
            // is set, else "treemap" when On is set, else "treemap choices view settings" for
            // choices saved with the view off.
            if (!t.IsDefault)
            {
                t.Save(v);
                notes.Add("carried: the " + (t.Scatter ? "scatter" : t.On ? "treemap" : "treemap choices") + " view" + (t.On ? ", which the v2 window that saved this item kept" : " settings, which the v2 window that saved this item kept"));
            }
            ScoreCylinderSettings c = ScoreCylinderSettings.Load(s);
            if (!c.IsDefault)
            {
                c.Save(v);
                // The note says "score bar" when it is shown, and "score bar settings" when only
                // its choices differ from the default.
                notes.Add("carried: the score bar" + (c.Shown ? "" : " settings") + ", which the v2 window that saved this item kept");
            }
            XmlElement race = Child(s, "RACE_SETTINGS");
            // RACE_SETTINGS is cloned whole whether or not the race view was on; the RACE flag
            // itself is written only when it was "True".
            if (race != null) Append(v, Clone(race));
            if (IsTrue(A(s, "RACE")))
            {
                Put(v, "RACE", "True");
                notes.Add("carried: the race view, which the v2 window that saved this item kept");
            }
        }

        // Multi-Strategy: the strategies are imported through the v2 loader's own import
        // of the classic strategy nodes; window name, connection, columns and placement
        // come from their tags.
        private static XmlElement MultiStrategy(XmlDocument doc, XmlElement w, List<string> notes)
        {
            var r = New(doc, "MULTI_STRATEGY_WINDOW_V2");
            // WINDOW_NAME and COLUMN_CONFIG are copied only when present; CONNECTION is always
            // written.
            if (A(w, "WINDOW_NAME") != null) Put(r, "WINDOW_NAME", A(w, "WINDOW_NAME"));
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            if (A(w, "COLUMN_CONFIG") != null) Put(r, "COLUMN_CONFIG", A(w, "COLUMN_CONFIG"));
            XmlElement repeat = Child(w, "SYMBOL_REPEAT");
            // Unlike the alert window, there is no grouping test here, so a checked repeat with an
            // interval is always carried.
            if (repeat != null && IsTrue(A(repeat, "IS_CHECKED")) && A(repeat, "TIME_INTERVAL") != null)
                Put(r, "NO_REPEAT_MINUTES", A(repeat, "TIME_INTERVAL"));
            PutLinkChannel(r, w);
            if (A(w, "SYMBOL_PLUS_LAYOUT") != null) Put(r, "SYMBOL_PLUS_LAYOUT", A(w, "SYMBOL_PLUS_LAYOUT"));
            XmlElement config = Child(w, "BASE");
            if (config != null) Append(r, Clone(config));
            XmlElement actions = Child(w, "ACTIONS");
            if (actions != null) Append(r, Clone(actions));
            var candidates = new List<MsStrategy>();
            int skippedBlank = 0, disabled = 0, colored = 0;
            XmlElement strategies = Child(w, "STRATEGIES");
            if (strategies != null)
                foreach (XmlElement s in strategies.ChildNodes.OfType<XmlElement>())
                {
                    // Each classic strategy node goes through the v2 loader's import. A null
                    // result is counted as a blank row and otherwise ignored.
                    MsCandidate c = MsLayout.FromClassicStrategyNode(s);
                    if (c == null) { skippedBlank++; continue; }
                    c.Source = "";
                    MsStrategy st = c.ToStrategy(); st.Origin = "";
                    // The disabled and colored counts feed only the report; every non-null
                    // strategy goes into candidates either way.
                    if (c.Disabled) disabled++;
                    if (!c.Color.IsEmpty) colored++;
                    candidates.Add(st);
                }
            // Saved in the v2 shape and read back through the strategies' own loader: the
            // same strategies must come out of it.
            MsLayout.Save(r, candidates);
            // Save writes the candidates onto r and Load reads them back from the same element.
            // The two lists are compared pair by pair, in order, on Config and Enabled.
            List<MsStrategy> again = MsLayout.Load(r);
            if (again.Count != candidates.Count || !again.Zip(candidates, (x, y) => x.Config == y.Config && x.Enabled == y.Enabled).All(t => t))
                throw new InvalidOperationException("the strategies did not read back the same (" + again.Count + " of " + candidates.Count + ")");
            notes.Add("carried: " + candidates.Count + " strategies (config, name, colors, on/off, repeat setting, OddsMaker settings) through the program's own import code");
            // Example: 4 strategies, 1 of them off and 2 colored, plus 1 blank row, gives
            // "carried: 1 switched off, 2 with a color of their own; 1 blank row(s) ...".
            notes.Add("carried: " + disabled + " switched off, " + colored + " with a color of their own" + (skippedBlank > 0 ? "; " + skippedBlank + " blank row(s) of the classic list skipped (the classic window always keeps one)" : ""));
            notes.Add("carried: window name, connection, columns (COLUMN_CONFIG), position and size, link channel"
                + (A(r, "NO_REPEAT_MINUTES") != null ? ", \"don't repeat\" " + A(r, "NO_REPEAT_MINUTES") + " min" : "")
                + (actions != null ? ", the sound/voice/pop-up choice (ACTIONS)" : ""));
            CarryV2Settings(w, r, notes);
            LostAlertLike(w, notes);
            return r;
        }

        // Price alerts: placement, link channel, pinned flag, the sort column where it is
        // a column of the v2 window, the ACTIONS and the state filter carry over; the
        // classic grid's columns and panel states do not.
        private static XmlElement PriceAlerts(XmlDocument doc, XmlElement w, List<string> notes)
        {
            var r = New(doc, "PRICE_ALERTS_WINDOW_V2");
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            PutLinkChannel(r, w);
            if (A(w, "PINNED") != null) Put(r, "PINNED", A(w, "PINNED"));
            // The sort is carried only when it is enabled, its code is non-empty and
            // PriceAlertColumns.Find knows the code; a code Find returns null for adds a note
            // instead.
            string sortBy = A(w, "LOCALSORTCODE");
            if (IsTrue(A(w, "LOCALSORTENABLED")) && !string.IsNullOrEmpty(sortBy))
            {
                if (PriceAlertColumns.Find(sortBy) != null)
                {
                    Put(r, "SORT_COLUMN", sortBy);
                    // This window's direction key is SORT_DESC, not the SORT_DESCENDING used by
                    // the alert and top list builders.
                    Put(r, "SORT_DESC", string.Equals(A(w, "LOCALSORTTYPE"), "Descending", StringComparison.OrdinalIgnoreCase) ? "True" : "False");
                }
                else notes.Add("not carried: the classic sort column \"" + sortBy + "\" is not a column of the v2 window");
            }
            if (A(w, "SYMBOL_PLUS_LAYOUT") != null) Put(r, "SYMBOL_PLUS_LAYOUT", A(w, "SYMBOL_PLUS_LAYOUT"));
            if (A(w, "LAST_MONEY_MACHINE_STRATEGY") != null) Put(r, "LAST_MONEY_MACHINE_STRATEGY", A(w, "LAST_MONEY_MACHINE_STRATEGY"));
            XmlElement config = Child(w, "BASE");
            if (config != null) Append(r, Clone(config));
            XmlElement actions = Child(w, "ACTIONS");
            if (actions != null) Append(r, Clone(actions));
            XmlElement states = Child(w, "STATUS_FILTERS");
            if (states != null) Append(r, Clone(states));
            // The state filter is cloned whole, but only its element children are counted, so an
            // empty STATUS_FILTERS is still copied yet reported as "no state filter".
            int stateCount = states == null ? 0 : states.ChildNodes.OfType<XmlElement>().Count();
            notes.Add("carried: position and size, link channel, pinned"
                + (A(r, "SORT_COLUMN") != null ? ", sort by " + A(r, "SORT_COLUMN") + (A(r, "SORT_DESC") == "True" ? " (descending)" : " (ascending)") : "")
                + (actions != null ? ", the sound/speech choice (ACTIONS)" : "")
                + (stateCount > 0 ? ", " + stateCount + " state(s) ticked in the filter" : ", no state filter"));
            notes.Add("not carried: the classic grid's columns (order and which are shown; the v2 window has its own column set and starts from its defaults), the filter bar and chart panels' open/closed state. Your price alerts themselves live on the server and are not in the layout.");
            return r;
        }

        // Single Stock: CONFIG is its stock-line scan, SYMBOL its symbol.
        private static XmlElement SingleStock(XmlDocument doc, XmlElement w, List<string> notes)
        {
            var r = New(doc, "SINGLE_STOCK_WINDOW_V2");
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            // Each of these five keys is copied verbatim and only when present; CONNECTION alone
            // is always written.
            foreach (string name in new[] { "CONFIG", "SYMBOL", "OUTSIDE_MARKET_HOURS", "SYMBOL_LINKING_ENABLED", "PINNED" })
                if (A(w, name) != null) Put(r, name, A(w, name));
            XmlElement b = Child(w, "BASE");
            if (b != null)
            {
                XmlElement bc = Clone(b);
                // Only the clone loses DockPanelLayout; the classic BASE, which ConvertOne then
                // detaches, keeps it.
                if (bc.HasAttribute("DockPanelLayout")) bc.RemoveAttribute("DockPanelLayout");
                Append(r, bc);
            }
            // The note reads the symbol from the classic window, or "(none)" when it is absent.
            notes.Add("carried: symbol " + (A(w, "SYMBOL") ?? "(none)") + ", the similar-stocks scan (CONFIG), outside-market-hours, symbol linking, pinned, position and size, link channel");
            notes.Add("not carried: the active tab (" + (A(w, "ACTIVE_TAB") ?? "-") + ") and view mode (" + (A(w, "VIEW_MODE") ?? "-") + ") of the classic window, its font size, filters and internal dock layout; the v2 window opens on its own first tab with its own look");
            return r;
        }

        private static XmlElement Race(XmlDocument doc, XmlElement w, List<string> notes)
        {
            // The classic race settings map one by one to renamed v2 keys, each written only when
            // the classic attribute is present.
            var r = New(doc, "NEXTGEN_STOCK_RACE_WINDOW");
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            if (A(w, "CONFIG") != null) Put(r, "CONFIG", A(w, "CONFIG"));
            // The race mode: only a race up to a time goes over (as its minutes); a race
            // that ended another way gets the v2 default.
            string goal = A(w, "GOAL");
            int minutes;
            // Example: GOAL="Time" (or "time") with FINISH_VALUE="15" gives MINUTES="15". A
            // FINISH_VALUE of "0" or a non-number, or any other GOAL, writes no MINUTES and adds
            // the NOT carried note; a missing GOAL adds no note.
            if (string.Equals(goal, "Time", StringComparison.OrdinalIgnoreCase) && int.TryParse(A(w, "FINISH_VALUE"), out minutes) && minutes > 0)
                Put(r, "MINUTES", minutes.ToString(CultureInfo.InvariantCulture));
            else if (goal != null)
                notes.Add("NOT carried: the classic race ended on \"" + goal + "\" (" + (A(w, "FINISH_VALUE") ?? "?") + "); the v2 race is a timed race and starts from its default length");
            int lanes;
            // Lane counts that are missing, non-numeric or not positive are dropped.
            if (int.TryParse(A(w, "RACE_LANES"), out lanes) && lanes > 0) Put(r, "LANES", lanes.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(A(w, "BASED_ON"))) Put(r, "METRIC", A(w, "BASED_ON"));
            // Every leading and trailing bracket is trimmed, e.g. "[ABC]" becomes "ABC". An empty
            // result writes no METRIC_CODE, and the note then shows "[]".
            string code = (A(w, "BASED_ON_CODE") ?? "").Trim('[', ']');
            if (code.Length > 0) Put(r, "METRIC_CODE", code);
            if (A(w, "BASED_ON_DELTA_TOTAL") != null)   // a change since the start, or the value itself
                Put(r, "MEASURE_DELTA", string.Equals(A(w, "BASED_ON_DELTA_TOTAL"), "DELTA", StringComparison.OrdinalIgnoreCase).ToString());
            if (A(w, "SORT_ON_DESCENDING_ASCENDING") != null)   // a sort direction by its written word
                Put(r, "DESCENDING", string.Equals(A(w, "SORT_ON_DESCENDING_ASCENDING"), "DESCENDING", StringComparison.OrdinalIgnoreCase).ToString());
            // The flag is inverted: BIGGEST_LOSER_WINS="True" gives GAINER_WINS="False", and any
            // other present value, such as "False" or "no", gives "True".
            if (A(w, "BIGGEST_LOSER_WINS") != null) Put(r, "GAINER_WINS", (!IsTrue(A(w, "BIGGEST_LOSER_WINS"))).ToString());
            if (A(w, "REPLACE_CARS") != null) Put(r, "REPLACE_SYMBOLS", A(w, "REPLACE_CARS"));
            if (A(w, "AUTO_RERUN") != null) Put(r, "AUTO_RERUN", A(w, "AUTO_RERUN"));
            if (A(w, "AUTO_START_ON_LOAD") != null) Put(r, "AUTO_START", A(w, "AUTO_START_ON_LOAD"));
            if (A(w, "AUTO_START_AT_TIME") != null) Put(r, "START_AT_TIME", A(w, "AUTO_START_AT_TIME"));
            long startTime;
            // START_TIME_T is read as Unix seconds and written as the clock time in the time zone
            // of the machine running the conversion, so the same layout can give a different HH:mm
            // elsewhere. Zero, negative or unreadable values are skipped.
            if (long.TryParse(A(w, "START_TIME_T"), out startTime) && startTime > 0)
                Put(r, "START_TIME", DateTimeOffset.FromUnixTimeSeconds(startTime).ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
            XmlElement b = Child(w, "BASE");
            if (b != null) Append(r, Clone(b));
            // The note is built from what was written to r, with "(default)" for settings left to
            // the v2 window.
            notes.Add("carried: the scan (CONFIG), metric \"" + (A(w, "BASED_ON") ?? "?") + "\" [" + code + "] measured as "
                + (A(r, "MEASURE_DELTA") == "True" ? "a change since the start" : "the value itself")
                + ", " + (A(r, "GAINER_WINS") == "True" ? "biggest gainer wins" : "biggest loser wins")
                + ", " + (A(r, "LANES") ?? "default") + " lanes"
                + (A(r, "MINUTES") != null ? ", " + A(r, "MINUTES") + " minutes" : "")
                + ", replace finished cars " + (A(r, "REPLACE_SYMBOLS") ?? "(default)")
                + ", auto re-run " + (A(r, "AUTO_RERUN") ?? "(default)")
                + ", auto start on load " + (A(r, "AUTO_START") ?? "(default)")
                + (A(r, "START_TIME") != null ? ", start time " + A(r, "START_TIME") + " (used " + (A(r, "START_AT_TIME") ?? "False") + ")" : "")
                + ", position and size");
            // ADDED_SYMBOL_LIST is only reported; it is not copied.
            if (!string.IsNullOrEmpty(A(w, "ADDED_SYMBOL_LIST")))
                notes.Add("NOT carried: the symbols added to the classic race (ADDED_SYMBOL_LIST)");
            if (A(r, "DESCENDING") != null)
                notes.Add("check when it opens: the sort direction was mapped by name (the classic \"" + (A(w, "SORT_ON_DESCENDING_ASCENDING") ?? "?").ToLowerInvariant() + "\" sort on \"" + (A(w, "SORT_ON") ?? "?") + "\" became Descending=" + A(r, "DESCENDING") + "); look at the order of the lanes the first time");
            notes.Add("not carried: dark mode and lane size (the v2 race follows the application's theme), the replay settings, units and the \"attach to Money Machine\" flag");
            return r;
        }

        private static XmlElement CompareCount(XmlDocument doc, XmlElement w, List<string> notes)
        {
            var r = New(doc, "COMPARE_COUNT_WINDOW_V2");
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            PutLinkChannel(r, w);
            XmlElement b = Child(w, "BASE");
            if (b != null) Append(r, Clone(b));
            XmlElement settings = Child(w, "SETTINGS");
            // Without a SETTINGS child, the new window gets no SETTINGS element at all.
            if (settings != null)
            {
                // The classic display flags become the v2 window's one display choice.
                XmlElement s = doc.CreateElement("SETTINGS");
                // Only these six keys are copied, each only when present.
                foreach (string name in new[] { "BULLISH", "BEARISH", "SECONDS", "FAST_WEIGHT", "SLOW_WEIGHT", "SHOW_LEGEND" })
                    if (A(settings, name) != null) Put(s, name, A(settings, name));
                // SHOW_BOTH wins over SHOW_PERCENT: both "True" gives "Both", only
                // SHOW_PERCENT="True" gives "Share", and neither gives "Rate".
                string display = IsTrue(A(settings, "SHOW_BOTH")) ? "Both" : IsTrue(A(settings, "SHOW_PERCENT")) ? "Share" : "Rate";
                Put(s, "DISPLAY", display);
                // The new SETTINGS element is created fresh rather than cloned, so no other
                // classic setting travels with it.
                Append(r, s);
                notes.Add("carried: the two strategies, seconds per point " + (A(settings, "SECONDS") ?? "?") + ", the weights, the legend, display " + display + ", position and size, link channel");
                notes.Add("not carried: small borders and dark mode (the v2 window follows the theme)");
            }
            else notes.Add("the classic window held no settings: the v2 window starts from the program's defaults");
            return r;
        }

        private static XmlElement EndOfCandle(XmlDocument doc, XmlElement w, List<string> notes)
        {
            var r = New(doc, "END_OF_CANDLE_WINDOW_V2");
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            // CATEGORY is always written. A missing one gets this fixed fallback value, while the
            // note says "the default".
            Put(r, "CATEGORY", A(w, "CATEGORY") ?? "tipro-preview_GBI5");
            foreach (string name in new[] { "WINDOW_NAME", "MIN_PRICE", "MAX_PRICE", "MIN_VOLUME_TODAY", "MIN_AV_DAILY_VOLUME", "MIN_VOLUME_PERCENT", "MIN_POSITION_IN_RANGE", "MAX_POSITION_IN_RANGE" })
            {
                string v = A(w, name);
                // Empty values and the text "NaN" (in any case) are skipped, so they are not
                // written.
                if (!string.IsNullOrEmpty(v) && !string.Equals(v, "NaN", StringComparison.OrdinalIgnoreCase)) Put(r, name, v);
            }
            PutLinkChannel(r, w);
            XmlElement columns = Child(w, "COLUMNS");
            XmlElement order = columns == null ? null : Child(columns, "ORDER");
            if (order != null)
            {
                // The column codes in their classic order, each escaped, joined by ';'.
                string[] names = order.ChildNodes.OfType<XmlElement>().Where(c => c.Name == "COLUMN").Select(c => A(c, "CODE")).Where(code => !string.IsNullOrEmpty(code)).Select(Uri.EscapeDataString).ToArray();
                // When no usable column is found, no COLUMN_ORDER is written.
                if (names.Length > 0) Put(r, "COLUMN_ORDER", string.Join(";", names));
            }
            XmlElement b = Child(w, "BASE");
            if (b != null) Append(r, Clone(b));
            XmlElement actions = Child(w, "ACTIONS");
            if (actions != null) Append(r, Clone(actions));
            notes.Add("carried: the kind of window (" + (A(w, "CATEGORY") ?? "the default") + "), its limits and name, the order of its columns, position and size, link channel"
                + (actions != null ? ", the sound/voice/pop-up choice (ACTIONS)" : ""));
            notes.Add("not carried: the column widths and the Pinned flag (the v2 window sizes its own columns)");
            return r;
        }

        // A window whose contents have no place in the v2 window (a different settings
        // model): placement and connection carry over, the contents start from the v2
        // defaults, and the report says so.
        private static XmlElement Placed(XmlDocument doc, XmlElement w, string v2Type, List<string> notes, string lost)
        {
            var r = New(doc, v2Type);
            // Placed serves windows whose contents have no v2 equivalent; only connection, link
            // channel and BASE are carried.
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            PutLinkChannel(r, w);
            XmlElement b = Child(w, "BASE");
            if (b != null) Append(r, Clone(b));
            notes.Add("carried: position and size, link channel (the rest starts from the v2 window's defaults)");
            // The caller's sentence becomes the "not carried" note word for word.
            notes.Add("not carried: " + lost);
            return r;
        }

        // Chart: one symbol, one time frame, plus the extended-hours switch and the link
        // setting. The classic indicators live in the INDICATORS child; the v2 window
        // keeps its indicators in its own format and library, so they are not carried.
        private static XmlElement Chart(XmlDocument doc, XmlElement w, List<string> notes)
        {
            var r = New(doc, "CHART_WINDOW_V2");
            Put(r, "CONNECTION", A(w, "CONNECTION") ?? "");
            string symbol = A(w, "SYMBOL");
            // An empty SYMBOL is treated like a missing one and is not written.
            if (!string.IsNullOrEmpty(symbol)) Put(r, "SYMBOL", symbol);
            string timeFrame = A(w, "TIMEFRAME");
            int minutes;
            // The lookup ignores case because Minutes uses OrdinalIgnoreCase, so "fiveminute"
            // gives MINUTES="5". An unknown name adds a note and no MINUTES; a missing TIMEFRAME
            // does neither.
            if (timeFrame != null && Minutes.TryGetValue(timeFrame, out minutes))
                Put(r, "MINUTES", minutes.ToString(CultureInfo.InvariantCulture));
            else if (timeFrame != null)
                notes.Add("the classic time frame \"" + timeFrame + "\" has no v2 counterpart: left to the v2 default");
            bool pre = IsTrue(A(w, "SHOW_PREMARKET")), post = IsTrue(A(w, "SHOW_POSTMARKET"));
            // The three keys are written only when at least one classic flag was saved;
            // SHOW_PREMARKET="True" alone gives EXTENDED=True, PRE_MARKET=True, POST_MARKET=False.
            if (A(w, "SHOW_PREMARKET") != null || A(w, "SHOW_POSTMARKET") != null)
            {
                Put(r, "EXTENDED", (pre || post).ToString());   // the v2 switch turns both on and off together
                Put(r, "PRE_MARKET", pre.ToString());
                Put(r, "POST_MARKET", post.ToString());
            }
            // The classic window had no right-hand symbol help, so the v2 window opens
            // with its help panel collapsed.
            Put(r, "STOCK_PANEL", new StockPanelState { Collapsed = true }.Save());
            PutLinkChannel(r, w);
            // LINK_ENABLED is written only when the classic attribute exists; any value other than
            // "True" becomes "False".
            if (A(w, "SYMBOL_LINKING") != null) Put(r, "LINK_ENABLED", IsTrue(A(w, "SYMBOL_LINKING")).ToString());
            XmlElement b = Child(w, "BASE");
            if (b != null) Append(r, Clone(b));
            notes.Add("carried: symbol " + (symbol ?? "(none)") + ", time frame " + (timeFrame ?? "(none)") + (A(r, "MINUTES") != null ? " (MINUTES=" + A(r, "MINUTES") + ")" : "") + ", pre-/post-market " + pre + "/" + post + ", position and size, link channel, symbol linking " + (A(w, "SYMBOL_LINKING") ?? "(none)"));
            XmlElement ind = Child(w, "INDICATORS");
            // Each indicator is named by DISPLAY_NAME, else REFERENCE_NAME, else "?", followed by
            // its parameter values; an indicator named "X" with values 14 and 2 is listed as "X
            // 14/2".
            var names = ind == null ? new List<string>() : ind.ChildNodes.OfType<XmlElement>().Select(e => (A(e, "DISPLAY_NAME") ?? A(e, "REFERENCE_NAME") ?? "?") + ParamText(e)).ToList();
            if (names.Count > 0)
                notes.Add("NOT carried: the classic indicators (" + string.Join(", ", names) + "): the v2 chart keeps its indicators in its own format and library; add them again in the v2 chart");
            // This note is always added, even when the classic chart had none of these settings.
            notes.Add("NOT carried: the classic chart's colors, comparison symbols, order-entry panel state and other browser-chart settings (v2 uses its theme)");
            return r;
        }

        private static string ParamText(XmlElement indicator)
        {
            // Without a PARAMETERS child, the suffix is empty.
            XmlElement ps = Child(indicator, "PARAMETERS");
            if (ps == null) return "";
            // Parameters with no VALUE attribute are skipped, but a present empty VALUE still adds
            // an empty part, e.g. "14//2".
            string text = string.Join("/", ps.ChildNodes.OfType<XmlElement>().Select(p => A(p, "VALUE")).Where(x => x != null));
            // A leading space separates the values from the indicator name; no space is added when
            // there are no values.
            return text.Length == 0 ? "" : " " + text;
        }

        private static void LostAlertLike(XmlElement w, List<string> notes)
        {
            XmlElement colors = Child(w, "COLUMN_COLORS");
            // Counts the element children of COLUMN_COLORS; when there are none, the per-column
            // part is left out of the note.
            int colored = colors == null ? 0 : colors.ChildNodes.OfType<XmlElement>().Count();
            notes.Add("not carried (v2 has its own look): the classic row colors, small borders, text headers"
                + (colored > 0 ? ", per-column colors on " + colored + " columns" : "")
                + ", and the column order/widths you set (v2 shows the strategy's own column list)");
        }

        // The link channel from the classic window's BASE, when it has one.
        private static void PutLinkChannel(XmlElement v, XmlElement w)
        {
            XmlElement b = Child(w, "BASE");
            // LinkChannel is read from the classic BASE child and written as LINK_CHANNEL on the
            // new window itself, not inside its cloned BASE.
            string channel = b == null ? null : A(b, "LinkChannel");
            // An empty or missing channel writes nothing.
            if (!string.IsNullOrEmpty(channel)) Put(v, "LINK_CHANNEL", channel);
        }

        private static bool IsAlreadyV2(string type)
        {
            // The suffix match is exact and case-sensitive, so "CHART_WINDOW_V2" matches but
            // "chart_window_v2" does not. The two NEXTGEN types count as v2 without the suffix;
            // type is never null here, since GetAttribute returns "" for a missing attribute.
            return type.EndsWith("_V2", StringComparison.Ordinal)
                || type == "NEXTGEN_STOCK_RACE_WINDOW" || type == "NEXTGEN_SINGLE_STOCK_WINDOW";
        }

        // --- Small helpers on the XML shape ---------------------------------

        private static XmlElement New(XmlDocument doc, string formType)
        {
            // The element belongs to doc but is not attached anywhere until ConvertOne swaps it
            // in.
            XmlElement w = doc.CreateElement("WINDOW");
            w.SetAttribute("FORM_TYPE", formType);
            return w;
        }

        /// <summary>
        /// Returns null for a missing attribute and "" for an empty one. The many "!= null" checks
        /// rely on this to copy an attribute whenever it was saved, even if empty.
        /// </summary>
        private static string A(XmlElement e, string name) { return e == null || !e.HasAttribute(name) ? null : e.GetAttribute(name); }

        /// <summary>
        /// A null value writes nothing, so Put(r, k, A(w, k)) copies an attribute only when
        /// present, while A(...) ?? "" forces an empty one.
        /// </summary>
        private static void Put(XmlElement e, string name, string value) { if (value != null) e.SetAttribute(name, value); }

        /// <summary>
        /// Only "True", in any case, counts as true; null, "1" and "yes" are false.
        /// </summary>
        private static bool IsTrue(string s) { return string.Equals(s, "True", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// Looks only at direct element children and returns the first whose name matches exactly,
        /// case included, or null if none does.
        /// </summary>
        private static XmlElement Child(XmlElement e, string name) { return e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.Name == name); }

        /// <summary>
        /// The clone is deep, so the new window gets its own copy of the child and all its
        /// descendants, owned by the same document.
        /// </summary>
        private static XmlElement Clone(XmlElement e) { return (XmlElement)e.CloneNode(true); }

        /// <summary>
        /// Each child is appended last, so cloned children appear in the order the builder appends
        /// them.
        /// </summary>
        private static void Append(XmlElement parent, XmlElement child) { parent.AppendChild(child); }
    }
}
