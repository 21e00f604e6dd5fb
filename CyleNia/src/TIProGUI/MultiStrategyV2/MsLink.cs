using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>What a pasted string was recognised as.</summary>
    public enum MsLinkKind
    {
        /// <summary>Nothing in it.</summary>
        Empty,

        /// <summary>A single strategy.</summary>
        Alert,

        /// <summary>Several strategies, or a MultiStrategy.html link.</summary>
        Strategies,

        /// <summary>A Cloud.html link, or one carrying a "code=" parameter.</summary>
        Cloud,

        /// <summary>A top list results link.</summary>
        TopList
    }

    public sealed class MsLinkContents
    {
        public MsLinkKind Kind { get; set; } = MsLinkKind.Empty;

        /// <summary>
        /// The strategies in it, in the order the link had them.
        /// </summary>
        public List<MsCandidate> Strategies { get; } = new List<MsCandidate>();

        /// <summary>The columns of the first strategy that showed any, or "".</summary>
        public string Columns { get; set; } = "";
    }

    /// <summary>
    /// Reads the strategies out of a pasted link or query string, and writes
    /// them back out in the same comma-joined form.
    /// </summary>
    public static class MsLink
    {
        /// <summary>
        /// The parameter string strategies are read from: everything after
        /// the '?' in a URL, or the whole text where it is not a URL.
        /// </summary>
        public static string ConfigurationPart(string text)
        {
            string trimmed = (text ?? "").Trim();
            // Text with no "://" counts as a bare query string and is taken whole.
            if (trimmed.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                return trimmed;
            }

            int cut = trimmed.IndexOf('?');
            // A URL without '?' carries no parameters, so the result is "".
            return cut >= 0 ? trimmed.Substring(cut + 1) : "";
        }

        /// <summary>
        /// What <paramref name="text"/> is, judged from its text alone.
        /// </summary>
        public static MsLinkKind Classify(string text)
        {
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return MsLinkKind.Empty;
            }

            // The '?' must come after the first character; a leading '?' with a scheme is treated
            // as not a URL.
            bool isUrl = trimmed.IndexOf("://", StringComparison.Ordinal) >= 0
                && trimmed.IndexOf('?') > 0;

            if (!isUrl)
            {
                /* A bare query string. */
                if (trimmed.StartsWith("code=", StringComparison.OrdinalIgnoreCase))
                {
                    return MsLinkKind.Cloud;
                }

                /* Comma-joined means several strategies. */
                return trimmed.Contains(",") ? MsLinkKind.Strategies : MsLinkKind.Alert;
            }

            string base_ = trimmed.Substring(0, trimmed.IndexOf('?'));
            string query = trimmed.Substring(trimmed.IndexOf('?') + 1);

            if (base_.IndexOf("Cloud.html", StringComparison.OrdinalIgnoreCase) >= 0
                || query.StartsWith("code=", StringComparison.OrdinalIgnoreCase))
            {
                return MsLinkKind.Cloud;
            }

            if (base_.IndexOf("_TopListResult.html", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MsLinkKind.TopList;
            }

            if (base_.IndexOf("MultiStrategy.html", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MsLinkKind.Strategies;
            }

            return MsLinkKind.Alert;
        }

        /// <summary>
        /// The strategies in <paramref name="text"/>, in the order given.
        /// Empty for cloud and top list links.
        /// </summary>
        public static MsLinkContents Parse(string text)
        {
            MsLinkContents result = new MsLinkContents
            {
                Kind = Classify(text)
            };

            if (result.Kind == MsLinkKind.Empty
                || result.Kind == MsLinkKind.Cloud
                || result.Kind == MsLinkKind.TopList)
            {
                return result;
            }

            // Strategies are separated by commas, so no configuration can itself hold a comma.
            // Blank segments, such as those left by ",,", are skipped.
            foreach (string segment in ConfigurationPart(text).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                MsCandidate candidate = ParseSegment(segment);
                if (candidate == null)
                {
                    continue;
                }

                // Only the first strategy that named any columns decides the columns for the whole
                // link.
                if (result.Columns.Length == 0)
                {
                    result.Columns = candidate.Columns;
                }
                result.Strategies.Add(candidate);
            }

            // A MultiStrategy.html link or a comma-joined one that yields a single strategy keeps
            // the kind Classify gave it; a plain link that yields several is promoted to
            // Strategies.
            if (result.Strategies.Count > 1)
            {
                result.Kind = MsLinkKind.Strategies;
            }

            return result;
        }

        /// <summary>
        /// One comma-separated request: the configuration with optional
        /// Foreground=, Background= and disabled= suffixes.
        /// </summary>
        private static MsCandidate ParseSegment(string segment)
        {
            string disabled = null;
            // disabled= is cut off first, so everything after it, including any colour text after
            // it, is read as the disabled value.
            int disabledAt = segment.IndexOf(DisabledParameter, StringComparison.Ordinal);
            string block = segment;
            if (disabledAt >= 0)
            {
                disabled = segment.Substring(disabledAt + DisabledParameter.Length);
                block = segment.Substring(0, disabledAt);
            }

            Color color = Color.Empty;
            Color text = Color.Empty;

            string configurationPart = block;
            int foregroundAt = block.IndexOf(ForegroundParameter, StringComparison.Ordinal);
            if (foregroundAt >= 0)
            {
                // The configuration ends where the foreground suffix begins.
                configurationPart = block.Substring(0, foregroundAt);
                string colors = block.Substring(foregroundAt + ForegroundParameter.Length);

                int backgroundAt = colors.IndexOf(BackgroundParameter, StringComparison.Ordinal);
                string foregroundText = backgroundAt >= 0
                    ? colors.Substring(0, backgroundAt)
                    : colors;
                string backgroundText = backgroundAt >= 0
                    ? colors.Substring(backgroundAt + BackgroundParameter.Length)
                    : null;

                // Colours are read only when the foreground is a whole number; otherwise the
                // strategy carries no colour.
                if (int.TryParse(foregroundText, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int foreground))
                {
                    // A missing or unreadable background means white, e.g. "&Foreground=-16777216"
                    // alone is the plain pair, read as no colour.
                    int background = MsPalette.ClassicPlainBackground;
                    if (backgroundText != null
                        && !int.TryParse(backgroundText, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out background))
                    {
                        background = MsPalette.ClassicPlainBackground;
                    }

                    color = MsPalette.FromClassic(foreground, background);
                    text = MsPalette.TextFromClassic(foreground, background);
                }
            }

            // Text with no '=' holds no parameters and cannot be a configuration.
            if (configurationPart.IndexOf('=') < 0)
            {
                return null;
            }

            string columns = MsStrategyConfig.ColumnsOf(configurationPart);
            string config = MsStrategyConfig.StripColumns(configurationPart);
            if (config.Length == 0)
            {
                return null;
            }

            return new MsCandidate
            {
                Config = config,
                Name = MsStrategyConfig.NameOf(config),
                Color = color,
                TextColor = text,
                Disabled = disabled != null
                    && (disabled == "1" || disabled.Equals("true", StringComparison.OrdinalIgnoreCase)),
                Source = "Link",
                Columns = columns
            };
        }

        /// <summary>
        /// Writes strategies out comma-joined, with their colours - the
        /// inverse of <see cref="Parse"/>.
        /// </summary>
        public static string Format(IEnumerable<MsStrategy> strategies, string columns)
        {
            List<string> parts = new List<string>();
            foreach (MsStrategy strategy in strategies)
            {
                // Strategies with no configuration are left out rather than written as empty
                // entries.
                if (string.IsNullOrWhiteSpace(strategy.Config))
                {
                    continue;
                }
                // Every strategy carries its colours; a strategy with no colour is written as the
                // plain black-on-white pair, which Parse reads back as no colour.
                parts.Add(FormatOne(strategy, columns, true));
            }
            return string.Join(",", parts);
        }

        /// <summary>
        /// One strategy on its own: its configuration, named by its label
        /// where it has one, with the columns - without colours.
        /// </summary>
        public static string FormatSingle(MsStrategy strategy, string columns)
        {
            return MsStrategyConfig.WithColumns(
                string.IsNullOrEmpty(strategy.Label)
                    ? strategy.Config
                    : MsStrategyConfig.WithName(strategy.Config, strategy.Label),
                columns);
        }

        private static string FormatOne(MsStrategy strategy, string columns, bool withColors)
        {
            string config = MsStrategyConfig.WithColumns(
                string.IsNullOrEmpty(strategy.Label)
                    ? strategy.Config
                    : MsStrategyConfig.WithName(strategy.Config, strategy.Label),
                columns);

            if (withColors)
            {
                MsPalette.ToClassic(strategy.Color, strategy.TextColor,
                    out int foreground, out int background);
                config += ForegroundParameter
                    + foreground.ToString(CultureInfo.InvariantCulture)
                    + BackgroundParameter
                    + background.ToString(CultureInfo.InvariantCulture);
            }

            /* The suffix only where it is off. */
            if (!strategy.Enabled)
            {
                // Written only as "1", one of the two values ParseSegment reads as off.
                config += DisabledParameter + "1";
            }
            return config;
        }

        /// <summary>
        /// The suffixes appended to a strategy's request.
        /// </summary>
        private const string ForegroundParameter = "&Foreground=";
        private const string BackgroundParameter = "&Background=";
        private const string DisabledParameter = "&disabled=";
    }
}
