/*
 * Two classes. IndicatorLibrary holds the catalogue of definitions and finds one by id, by name,
 * or by search words. IndicatorSet holds one chart's instances and works from the library's
 * definitions. It turns its visible instances into series, gives the scan each distinct column
 * once, and sizes how many extra bars to request. It also round-trips everything through a compact
 * JSON string. Save writes both the id and the name of each definition, so that Load can
 * re-resolve each entry against whatever the library holds at load time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2.Indicators
{
    /// <summary>
    /// Every indicator the chart may offer.
    /// </summary>
    public sealed class IndicatorLibrary
    {
        public readonly List<IndicatorDef> All = new List<IndicatorDef>();

        public int ServerColumnCount;

        /// <summary>
        /// Returns null when no definition has the id; if several share it, the first in All wins.
        /// </summary>
        public IndicatorDef FindById(int id) { return All.FirstOrDefault(d => d.Id == id); }

        public IndicatorDef FindByName(string displayName)
        {
            // Case-insensitive and first match in All order, so "sma" finds "SMA".
            return All.FirstOrDefault(d =>
                string.Equals(d.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// What to offer for what the user typed - every word must appear in the
        /// name, the short name or the category.
        /// A name that starts with the first word ranks first, then the rest.
        /// </summary>
        public List<IndicatorDef> Search(string text)
        {
            // Splits on spaces only. With no words, the All check is true for every definition and
            // StartsWith("") is true, so the whole library comes back sorted by name. Example:
            // "moving av" keeps "Moving Average" and "Exponential Moving Average"; the first ranks
            // 0 because it starts with "moving", the second ranks 1.
            string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return All.Where(d =>
                words.All(w => (d.DisplayName + " " + d.AbbreviatedName + " " + d.Category)
                    .IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(d => d.DisplayName.StartsWith(words.Length > 0 ? words[0] : "",
                              StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// Every indicator on one chart.
    /// </summary>
    public sealed class IndicatorSet
    {
        public readonly List<IndicatorInstance> Items = new List<IndicatorInstance>();

        public IndicatorInstance Add(IndicatorDef def)
        {
            IndicatorInstance instance = IndicatorInstance.Create(def);
            Items.Add(instance);
            return instance;
        }

        public bool Remove(string instanceId)
        {
            // Removes every instance with the id, not just the first, and reports whether any was
            // found.
            return Items.RemoveAll(i => i.InstanceId == instanceId) > 0;
        }

        public List<IndicatorSeries> AllSeries()
        {
            // Hidden instances give no series, so Columns never asks the scan for their columns.
            // The order is item order, each with its main line before its children.
            return Items.Where(i => i.Visible).SelectMany(i => i.Series()).ToList();
        }

        /// <summary>
        /// What to add to the scan, each column once however often it is shown.
        /// </summary>
        public List<IndicatorColumn> Columns()
        {
            List<IndicatorColumn> result = new List<IndicatorColumn>();
            // Names are compared ignoring case, and the first series with a name supplies its
            // formula. Two "SMA (33)" instances that resolve to the same column name produce one
            // column.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (IndicatorSeries series in AllSeries())
            {
                if (seen.Add(series.Column))
                    result.Add(new IndicatorColumn { Name = series.Column, Formula = series.Formula });
            }
            return result;
        }

        /// <summary>
        /// How many extra bars to ask for: twice the largest number any visible
        /// indicator uses, at most 1500.
        /// </summary>
        public int ExtraRows()
        {
            // Every parameter value counts, rounded up, whatever it means. Values 33 and 2.5 give
            // 33, so the result is 66. A value of 900 would give 1800, which is capped to 1500.
            // With no visible instances, or only negative values, the result stays 0.
            double longest = 0;
            foreach (IndicatorInstance instance in Items.Where(x => x.Visible))
            {
                foreach (double value in instance.Values)
                    longest = Math.Max(longest, Math.Ceiling(value));
            }
            return (int)Math.Min(1500, longest * 2);
        }

        // The color settings of a style.
        private static readonly string[] LegacyColorKeys =
        {
            "mode", "color", "up", "down", "top", "bottom", "topValue", "bottomValue"
        };

        /// <summary>
        /// A saved set with its colors taken out of every style.
        /// The value is returned unchanged when it cannot be read or holds no
        /// indicators.
        /// </summary>
        public static string WithoutColors(string saved)
        {
            if (string.IsNullOrEmpty(saved)) return saved;
            JObject root;
            // Text that is not a readable JSON object comes back exactly as given.
            try { root = JObject.Parse(saved); }
            catch (JsonException) { return saved; }
            JArray indicators = root["indicators"] as JArray;
            if (indicators == null) return saved;
            foreach (JToken element in indicators)
            {
                JArray styles = element["styles"] as JArray;
                if (styles == null) continue;
                foreach (JToken token in styles)
                {
                    JObject style = token as JObject;
                    if (style == null) continue;
                    // Width is not among these keys, so it survives. After stripping, Load keeps
                    // the colors that Create gave each style.
                    foreach (string key in LegacyColorKeys)
                        style.Remove(key);
                }
            }
            // The set is re-serialised compactly, so the output can differ in whitespace from the
            // input even when no key was present.
            return JsonConvert.SerializeObject(root, Formatting.None);
        }

        public string Save()
        {
            JArray list = new JArray();
            foreach (IndicatorInstance instance in Items)
            {
                JArray styles = new JArray();
                foreach (IndicatorStyle style in instance.Styles)
                {
                    // Mode is stored by its enum name, which is what Enum.TryParse in Load
                    // expects.
                    styles.Add(new JObject
                    {
                        { "mode", style.Mode.ToString() },
                        { "color", style.Color },
                        { "up", style.UpColor },
                        { "down", style.DownColor },
                        { "top", style.TopColor },
                        { "bottom", style.BottomColor },
                        { "topValue", style.TopValue },
                        { "bottomValue", style.BottomValue },
                        { "width", style.Width },
                    });
                }
                list.Add(new JObject
                {
                    { "id", instance.Def.Id },
                    { "name", instance.Def.DisplayName },
                    { "instance", instance.InstanceId },
                    { "values", new JArray(instance.Values) },
                    { "ownPane", instance.OwnPane },
                    { "visible", instance.Visible },
                    { "styles", styles },
                });
            }
            // The version number is written here, but Load does not read it.
            return JsonConvert.SerializeObject(new JObject { { "version", 1 }, { "indicators", list } },
                Formatting.None);
        }

        /// <summary>
        /// Read back with what the library knows now.  One that is no longer
        /// there is left out and its name is returned in <paramref name="skipped"/>.
        /// </summary>
        public static IndicatorSet Load(string text, IndicatorLibrary library, out List<string> skipped)
        {
            IndicatorSet set = new IndicatorSet();
            skipped = new List<string>();
            // Empty text gives an empty set with no skipped names. Unreadable text gives an empty
            // set with one explanatory entry.
            if (string.IsNullOrEmpty(text)) return set;
            JObject root;
            try { root = JObject.Parse(text); }
            catch (JsonException) { skipped.Add("(the saved indicators could not be read)"); return set; }
            JArray list = root["indicators"] as JArray;
            if (list == null) return set;

            foreach (JToken element in list)
            {
                // A missing id becomes -1, which FindById treats like any unknown id, and a
                // missing name becomes "". Example: the saved entry has id 7 and name "RSI", but
                // id 7 is now "MACD". FindByName("RSI") is then used, and only if no RSI exists
                // does the MACD match stand.
                int id = (int?)element["id"] ?? -1;
                string name = (string)element["name"] ?? "";
                IndicatorDef def = library.FindById(id);
                // When the id no longer matches the saved name, the name wins.
                if (def == null || (name.Length > 0 && !string.Equals(def.DisplayName, name, StringComparison.OrdinalIgnoreCase)))
                    def = library.FindByName(name) ?? def;
                if (def == null)
                {
                    // When both the id and the name are missing, this records "#-1".
                    skipped.Add(name.Length > 0 ? name : "#" + id);
                    continue;
                }

                IndicatorInstance instance = IndicatorInstance.Create(def);
                // The saved instance id is kept, so two copies of one indicator stay distinct
                // across a save; a new GUID is used only when none was stored.
                instance.InstanceId = (string)element["instance"] ?? instance.InstanceId;

                JArray values = element["values"] as JArray;
                if (values != null)
                {
                    // Values are matched to parameters by position. Extra saved values are
                    // dropped, and parameters without a saved value keep their defaults. Each
                    // value is clamped into Min..Max, and NaN becomes the default.
                    for (int p = 0; p < instance.Values.Length && p < values.Count; p++)
                    {
                        double? value = (double?)values[p];
                        instance.Values[p] = IndicatorText.Clamp(def.Params[p], value ?? def.Params[p].Default);
                    }
                }
                instance.OwnPane = (bool?)element["ownPane"] ?? instance.OwnPane;
                // An entry with no visible flag is shown. A missing ownPane keeps the definition's
                // preference set by Create.
                instance.Visible = (bool?)element["visible"] ?? true;

                JArray styles = element["styles"] as JArray;
                if (styles != null)
                {
                    // Styles are matched to lines by position. Saved styles beyond the current
                    // line count are ignored, as is an unknown mode name. Any key that is absent
                    // keeps the default from Create.
                    for (int i = 0; i < instance.Styles.Count && i < styles.Count; i++)
                    {
                        JToken token = styles[i];
                        IndicatorStyle style = instance.Styles[i];
                        IndicatorColorMode mode;
                        if (Enum.TryParse((string)token["mode"], out mode)) style.Mode = mode;
                        style.Color = (string)token["color"] ?? style.Color;
                        style.UpColor = (string)token["up"] ?? style.UpColor;
                        style.DownColor = (string)token["down"] ?? style.DownColor;
                        style.TopColor = (string)token["top"] ?? style.TopColor;
                        style.BottomColor = (string)token["bottom"] ?? style.BottomColor;
                        style.TopValue = (double?)token["topValue"] ?? style.TopValue;
                        style.BottomValue = (double?)token["bottomValue"] ?? style.BottomValue;
                        style.Width = (double?)token["width"] ?? style.Width;
                    }
                }
                set.Items.Add(instance);
            }
            return set;
        }
    }
}
