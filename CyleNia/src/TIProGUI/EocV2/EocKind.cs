/*
 * Identifies one signal stream by side, minutes and a preview flag, and derives the strings the
 * window, menu and diagnostics show from those three values. Category builds the stream name, and
 * FromCategory parses it back, so a kind survives a round trip through its category. Equality
 * compares values, so two separately built kinds with the same fields match.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// One RBI/GBI flavour: side plus timeframe, and whether the
    /// window shows the live preview stream or the locked-in signals.
    /// </summary>
    public sealed class EocKind : IEquatable<EocKind>
    {
        /// <summary>Stream prefix.</summary>
        public const string CategoryPrefix = "tipro-";
        /// <summary>
        /// Sits between the prefix and the code, so RBI 15 preview becomes "tipro-preview_RBI15",
        /// while the confirmed kind is "tipro-RBI15".
        /// </summary>
        public const string PreviewMarker = "preview_";

        /// <summary>
        /// Sets the menu ladder's order; FromCategory accepts minutes outside this list.
        /// </summary>
        public static readonly IReadOnlyList<int> Frames = Array.AsReadOnly(new[] { 5, 15, 30 });

        private EocKind(EocSide side, int minutes, bool preview)
        {
            Side = side;
            Minutes = minutes;
            Preview = preview;
        }

        public EocSide Side { get; }
        public int Minutes { get; }
        public bool Preview { get; }

        /// <summary>
        /// Rejects zero or negative minutes; FromCategory applies the same rule itself before
        /// calling the constructor directly.
        /// </summary>
        public static EocKind Of(EocSide side, int minutes, bool preview)
        {
            if (minutes <= 0) throw new ArgumentOutOfRangeException(nameof(minutes));
            return new EocKind(side, minutes, preview);
        }

        /// <summary>"RBI"/"GBI" exactly.</summary>
        public string SideName => Side == EocSide.Rbi ? "RBI" : "GBI";

        /// <summary>
        /// Invariant culture keeps digits free of locale formatting: GBI with 30 gives "GBI30".
        /// </summary>
        public string Code => SideName + Minutes.ToString(CultureInfo.InvariantCulture);

        /// <summary>The menu caption.</summary>
        public string MenuText => SideName + " " + Minutes.ToString(CultureInfo.InvariantCulture);

        public string Category => CategoryPrefix + (Preview ? PreviewMarker : "") + Code;

        /// <summary>Window title and dock-tab stem.</summary>
        public string Title => Preview ? Code : "Confirmed " + Code;

        /// <summary>Whether this kind yields the Range% column; only the
        /// confirmed kinds do.</summary>
        public bool HasRangeColumns => !Preview;

        /// <summary>Diagnostics use-case, e.g. Eoc2.Confirmed.GBI15.</summary>
        public string UseCase => "Eoc2." + (Preview ? "Preview" : "Confirmed") + "." + Code;

        /// <summary>RBI before GBI, 5 through 30.</summary>
        public static IReadOnlyList<EocKind> All(bool preview)
        {
            // Six kinds in all: RBI 5, 15, 30, then GBI 5, 15, 30.
            var list = new List<EocKind>();
            foreach (var side in new[] { EocSide.Rbi, EocSide.Gbi })
                foreach (var frame in Frames)
                    list.Add(Of(side, frame, preview));
            return list;
        }

        /// <summary>GBI 5, preview.</summary>
        public static EocKind Default => Of(EocSide.Gbi, 5, preview: true);

        /// <summary>Category -> kind: null for any stream this build
        /// doesn't own.</summary>
        public static EocKind FromCategory(string category)
        {
            if (string.IsNullOrEmpty(category)) return null;
            if (!category.StartsWith(CategoryPrefix, StringComparison.Ordinal)) return null;

            // For "tipro-GBI30", rest is "GBI30": no marker, side GBI, then "30" parses to 30.
            var rest = category.Substring(CategoryPrefix.Length);
            var preview = rest.StartsWith(PreviewMarker, StringComparison.Ordinal);
            if (preview) rest = rest.Substring(PreviewMarker.Length);

            EocSide side;
            if (rest.StartsWith("RBI", StringComparison.Ordinal)) side = EocSide.Rbi;
            else if (rest.StartsWith("GBI", StringComparison.Ordinal)) side = EocSide.Gbi;
            else return null;

            // NumberStyles.None allows digits only, so signs and spaces fail, and a bare "GBI"
            // leaves an empty string that fails to parse.
            if (!int.TryParse(rest.Substring(3), NumberStyles.None,
                CultureInfo.InvariantCulture, out var minutes) || minutes <= 0) return null;

            return new EocKind(side, minutes, preview);
        }

        public bool Equals(EocKind other) =>
            other != null && Side == other.Side && Minutes == other.Minutes && Preview == other.Preview;

        public override bool Equals(object obj) => Equals(obj as EocKind);
        /// <summary>
        /// Hashes the same three fields Equals compares, so equal kinds always hash alike.
        /// </summary>
        public override int GetHashCode() => unchecked((int)Side * 397 ^ Minutes * 31 ^ (Preview ? 1 : 0));
        public override string ToString() => Category;
    }
}
