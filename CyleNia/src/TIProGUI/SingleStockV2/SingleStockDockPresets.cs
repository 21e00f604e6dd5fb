using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.SingleStockV2
{
    /// <summary>One named arrangement the selector changes to. The arrangement string
    /// names panels by TypeName, so a preset reads legibly regardless of the page's
    /// internal panel ids.</summary>
    public sealed class SingleStockDockPreset
    {
        public SingleStockDockPreset(string name, string arrangement)
        {
            Name = name;
            Arrangement = arrangement;
        }

        public string Name { get; }
        public string Arrangement { get; }
    }

    /// <summary>
    /// The shipped panel arrangements.
    /// </summary>
    public static class SingleStockDockPresets
    {
        /// <summary>Finds the preset an arrangement string describes. A captured
        /// arrangement carries live star weights, so a user's saved geometry differs
        /// from the nominal string in those numbers; the comparison is made with the
        /// weights and tab names elided.</summary>
        public static SingleStockDockPreset Find(string arrangement)
        {
            // Blank or whitespace input matches no preset.
            if (string.IsNullOrWhiteSpace(arrangement)) return null;
            var shape = ShapeOf(arrangement);
            foreach (var preset in All)
                if (ShapeOf(preset.Arrangement) == shape) return preset;
            return null;
        }

        private static string ShapeOf(string arrangement)
        {
            // Split weights and tab names are not structure, so both are elided.
            var star = new System.Text.RegularExpressions.Regex(@"([VH])[^(]*\(");
            // Turns "GDetails:" into "G:", so a group matches on its panel list whatever tab it is
            // named after.
            var tabs = new System.Text.RegularExpressions.Regex(@"G[A-Za-z]+:");
            // Weights are stripped before group names; the panel lists and their order still
            // count.
            return tabs.Replace(star.Replace(arrangement.Trim(), "$1("), "G:");
        }

        public static readonly IReadOnlyList<SingleStockDockPreset> All = new[]
        {
            new SingleStockDockPreset("Default",
                "V1.6/1(GDetails:Details;Profile;Related,GNews:News)"),
            new SingleStockDockPreset("Side by side",
                "H1/1(GDetails:Details;Related,GProfile:Profile;News)"),
            new SingleStockDockPreset("News under Details",
                "H1/1(V1.6/1(GDetails:Details;Related,GNews:News),GProfile:Profile)"),
            new SingleStockDockPreset("Competitors below",
                "V1.2/1(GDetails:Details;Profile;News,GRelated:Related)"),
            new SingleStockDockPreset("Four panels",
                "V1/1(H1/1(GDetails:Details,GNews:News),H1/1(GProfile:Profile,GRelated:Related))"),
            new SingleStockDockPreset("All tabs",
                "GDetails:Details;Profile;News;Related"),
        };
    }
}
