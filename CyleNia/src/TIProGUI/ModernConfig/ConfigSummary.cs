using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// One row of a compact summary card: a title and an optional detail.
    /// </summary>
    public sealed class SummaryItem
    {
        public string Title { get; set; }
        public string Detail { get; set; }
        /// <summary>The filter's internal code for a filter row; otherwise null.</summary>
        public string FilterCode { get; set; }
        public string Min { get; set; }
        public string Max { get; set; }
        /// <summary>The number of rows on a top list's rank-by row; null on every other row.</summary>
        public int? Count { get; set; }
    }
    public sealed class SummarySection
    {
        public string Heading { get; set; }

        /// <summary>Said when the section is empty (a missing list is a choice not to have made yet).</summary>
        public string WhenEmpty { get; set; }

        public List<SummaryItem> Items { get; } = new List<SummaryItem>();
    }
    public static class ConfigSummary
    {
        /// <summary>
        /// What a setup is going to do, read off the strategy itself (the structured source of truth)
        /// rather than the model's prose: alerts, stocks, filters and, for a top list, the ranking.
        /// </summary>
        public static List<SummarySection> For(PrepairedStrategy strategy)
        {
            var sections = new List<SummarySection>();
            // Alerts come first and Rank by last, and each appears only for its own strategy type;
            // Stocks and Filters are always present.
            if (strategy is AlertStrategy alert) sections.Add(Alerts(alert));
            sections.Add(Stocks(strategy));
            sections.Add(Filters(strategy));
            if (strategy is TopListStrategy top) sections.Add(Sort(top));
            return sections;
        }
        private static SummarySection Alerts(AlertStrategy strategy)
        {
            var section = new SummarySection { Heading = "Alerts", WhenEmpty = "No alert chosen yet: this window has nothing to trigger it." };
            // Sorted by description so the card reads the same whatever order the strategy stores
            // its alerts in.
            foreach (var alert in strategy.Alerts.OrderBy(a => a.Description))
            {
                // A missing entry leaves threshold null, which the check below treats as the
                // default threshold.
                strategy.AlertQuality.TryGetValue(alert, out var threshold);
                // The threshold, when the alert carries a filter.
                string detail = null;
                // Alerts without a filter get no detail, so the Lines output shows only the title
                // for them.
                if (alert.HasFilter()) detail = string.IsNullOrWhiteSpace(threshold)
                    ? "default threshold (" + alert.FilterDescription + ")"
                    : "threshold " + NumberEntry.Display(threshold.Trim()) + " (" + alert.FilterDescription + ")";
                section.Items.Add(new SummaryItem { Title = alert.Description, Detail = detail });
            }
            return section;
        }
        private static SummarySection Stocks(PrepairedStrategy strategy)
        {
            var section = new SummarySection { Heading = "Stocks", WhenEmpty = "All symbols." };
            // Blank list names are dropped before counting, so a strategy whose lists are all
            // unnamed reads as "no list chosen yet".
            var names = strategy.SymbolLists.Select(l => l.ListName).Where(n => !string.IsNullOrWhiteSpace(n)).OrderBy(n => n).ToList();
            switch (strategy.SymbolListDisposition)
            {
                case SymbolListDisposition.IncludeFromSymbolList:
                    // Include and Exclude both name the lists in alphabetical order, joined with
                    // commas.
                    section.Items.Add(new SummaryItem { Title = "Only the stocks in", Detail = names.Count == 0 ? "no list chosen yet" : string.Join(", ", names) });
                    break;
                case SymbolListDisposition.ExcludeFromSymbolList:
                    section.Items.Add(new SummaryItem { Title = "All symbols, leaving out", Detail = names.Count == 0 ? "no list chosen yet" : string.Join(", ", names) });
                    break;
                case SymbolListDisposition.SingleSymbol:
                    section.Items.Add(new SummaryItem { Title = "One symbol", Detail = string.IsNullOrWhiteSpace(strategy.SingleSymbol) ? "none typed yet" : strategy.SingleSymbol });
                    break;
                // Any other disposition is shown as all symbols.
                default:
                    section.Items.Add(new SummaryItem { Title = "All symbols" });
                    break;
            }
            // The exchange row is added only when at least one exchange is set.
            if (strategy.Exchanges.Count > 0)
                section.Items.Add(new SummaryItem { Title = "On", Detail = string.Join(", ", strategy.Exchanges.Select(x => x.Description)) });
            return section;
        }
        private static SummarySection Filters(PrepairedStrategy strategy)
        {
            var section = new SummarySection { Heading = "Filters", WhenEmpty = "No filters: every symbol on the selected exchanges can show up." };
            // Union gathers filters that carry only a min, only a max, or both, each listed once
            // and ordered by long name.
            foreach (var filter in strategy.MinFilters.Keys.Union(strategy.MaxFilters.Keys).OrderBy(f => f.LongDescription))
            {
                // A missing side stays null, and DescribeRange treats null as no limit on that
                // side.
                strategy.MinFilters.TryGetValue(filter, out var min);
                strategy.MaxFilters.TryGetValue(filter, out var max);
                // Title is the filter's long name; the detail is the range in plain words.
                // FilterCode + Min/Max carry the raw values.
                section.Items.Add(new SummaryItem
                {
                    Title = filter.LongDescription,
                    Detail = DescribeRange(min, max),
                    FilterCode = filter.InternalCode, Min = min, Max = max
                });
            }
            return section;
        }
        private static SummarySection Sort(TopListStrategy top)
        {
            var section = new SummarySection { Heading = "Rank by", WhenEmpty = "Nothing chosen yet: pick what the servers should rank by." };
            // With no sort column the section stays empty and shows its WhenEmpty text.
            if (top.SortBy != null)
            {
                var detail = (top.BiggestOnTop ? "biggest first" : "smallest first") +
                             " · top " + NumberEntry.Display(top.MaxRecords.ToString(CultureInfo.InvariantCulture)) +
                             (top.OutsideMarketHours ? " · includes outside market hours" : " · market hours only");
                // Count repeats MaxRecords as a number for callers that need the value rather than
                // the shortened display text.
                section.Items.Add(new SummaryItem { Title = top.SortBy.LongDescription, Detail = detail, Count = top.MaxRecords });
            }
            return section;
        }
        /// <summary>Flattens the sections to the plain lines the chat card draws: a heading line plus its rows, empty sections skipped.</summary>
        public static IEnumerable<string> Lines(IEnumerable<SummarySection> sections)
        {
            foreach (var section in sections)
            {
                // Empty sections are skipped here, so WhenEmpty is never shown in these flat
                // lines.
                if (section.Items.Count == 0) continue;
                // Example: a Filters section with two rows gives "FILTERS (2)" followed by two
                // lines indented by four spaces.
                yield return section.Heading.ToUpperInvariant() + " (" + section.Items.Count + ")";
                foreach (var item in section.Items) yield return "    " + item.Title + (string.IsNullOrEmpty(item.Detail) ? "" : "   " + item.Detail);
            }
        }
        /// <summary>
        /// min/max as plain words, so a picked option READS back correctly ("Today Volume: at most
        /// 100k"). Magnitudes shorten through the same suffix convention as every other number in the app.
        /// </summary>
        public static string DescribeRange(string min, string max)
        {
            min = (min ?? "").Trim();
            max = (max ?? "").Trim();
            // Whitespace-only bounds count as missing once they are trimmed.
            bool hasMin = min.Length > 0, hasMax = max.Length > 0;
            if (!hasMin && !hasMax) return "no limit yet";
            // Both sides are formatted here, but the returned text uses only the ones that were
            // given.
            string lo = NumberEntry.Display(min), hi = NumberEntry.Display(max);
            if (hasMin && !hasMax) return "at least " + lo;
            if (!hasMin) return "at most " + hi;
            // Both given: inverted means the symbol must fall OUTSIDE the range,
            // so the card names it rather than showing a nonsense span.
            if (double.TryParse(min, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) &&
                double.TryParse(max, NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && a > b)
                return "at most " + hi + " or at least " + lo;
            // The equality check is on the trimmed text, not on the parsed values, so "5" and
            // "5.0" read as "between 5 and 5.0". An unparsable pair also ends up here, for example
            // "between abc and 10".
            return min == max ? "exactly " + lo : "between " + lo + " and " + hi;
        }
    }
}
