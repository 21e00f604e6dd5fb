using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2.Indicators
{
    /// <summary>
    /// One indicator on a chart: the definition, the user's own numbers and how
    /// it is dressed.  The extra lines of <see cref="Def"/> come from
    /// <see cref="IndicatorDef.Children"/>.
    /// </summary>
    public sealed class IndicatorInstance
    {
        public IndicatorDef Def;

        /// <summary>The user's numbers, one per <see cref="IndicatorDef.Params"/>.</summary>
        public double[] Values = new double[0];

        /// <summary>One style per line.</summary>
        public List<IndicatorStyle> Styles = new List<IndicatorStyle>();

        public bool OwnPane = true;
        public bool Visible = true;

        /// <summary>
        /// Tells two copies of the same indicator apart.
        /// </summary>
        public string InstanceId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Values start at each parameter's default and Styles get one entry for the main line plus
        /// one per child, in the same order Series() reads them.
        /// </summary>
        public static IndicatorInstance Create(IndicatorDef def)
        {
            IndicatorInstance instance = new IndicatorInstance
            {
                Def = def,
                OwnPane = def.PrefersOwnPane,
                Values = def.Params.Select(p => p.Default).ToArray(),
            };
            instance.Styles.Add(IndicatorStyle.From(def));
            foreach (IndicatorDef extra in def.Children)
                instance.Styles.Add(IndicatorStyle.From(extra));
            return instance;
        }

        /// <summary>
        /// Every line this indicator draws: the main one first, then each child.
        /// </summary>
        public List<IndicatorSeries> Series()
        {
            List<IndicatorSeries> list = new List<IndicatorSeries>();
            AddSeries(list, Def, 0);
            for (int c = 0; c < Def.Children.Count; c++)
                AddSeries(list, Def.Children[c], c + 1);
            return list;
        }

        /// <summary>
        /// index 0 is the main line and c + 1 is child c; Column, Formula and Label are filled from
        /// the owner's parameters, so children share the parent's numbers.
        /// </summary>
        private void AddSeries(List<IndicatorSeries> list, IndicatorDef def, int index)
        {
            // A style missing for a line takes the definition's default rather
            // than going without.
            while (Styles.Count <= index)
                Styles.Add(IndicatorStyle.From(def));

            list.Add(new IndicatorSeries
            {
                Owner = this,
                Def = def,
                Style = Styles[index],
                Index = index,
                Column = IndicatorText.Resolve(def.ReferenceName, Def.Params, Values),
                Formula = IndicatorText.Resolve(def.Formula, Def.Params, Values),
                Label = IndicatorText.Resolve(
                    string.IsNullOrEmpty(def.AbbreviatedName) ? def.DisplayName : def.AbbreviatedName,
                    Def.Params, Values),
                Kind = def.Kind,
            });
        }

        /// <summary>"SMA (33)" - the name with the user's numbers.</summary>
        public string Title
        {
            get
            {
                // Values is indexed by parameter position, so it must hold at least
                // Def.Params.Count numbers or this throws.
                return Def.DisplayName +
                    (Def.Params.Count == 0 ? "" :
                     " (" + string.Join(", ", Def.Params.Select((p, i) =>
                         IndicatorText.FormatValue(Values[i], p.Format))) + ")");
            }
        }
    }

    public static class IndicatorText
    {
        /// <summary>
        /// Puts the user's numbers into a template: each parameter's own
        /// [reference] becomes its value.
        /// </summary>
        public static string Resolve(string template, IList<IndicatorParam> parameters, double[] values)
        {
            // A null template comes back as an empty string and an empty one unchanged.
            if (string.IsNullOrEmpty(template)) return template ?? "";
            string text = template;
            // Stops at the shorter of the two lists, so a missing value leaves its [reference] in
            // the text.
            for (int p = 0; p < parameters.Count && p < values.Length; p++)
                text = text.Replace("[" + parameters[p].RefId + "]", values[p].ToString(
                    "F" + (string.IsNullOrEmpty(parameters[p].Format) ? "0" : parameters[p].Format),
                    CultureInfo.InvariantCulture));
            return text;
        }

        /// <summary>"0" -> "33", "2" -> "33.00" - the decimals a format asks for.</summary>
        public static string FormatValue(double value, string format)
        {
            // Invariant culture with "N" groups thousands: 1500 with format "0" gives "1,500",
            // never a locale separator.
            return value.ToString("N" + (string.IsNullOrEmpty(format) ? "0" : format),
                                  CultureInfo.InvariantCulture);
        }

        public static double Clamp(IndicatorParam p, double value)
        {
            // NaN would slip through Max and Min, so it falls back to the default instead.
            if (double.IsNaN(value)) return p.Default;
            return Math.Max(p.Min, Math.Min(p.Max, value));
        }
    }
}
