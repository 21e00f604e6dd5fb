/*
 * Immutable font selection that is either the default, marked by a null family, or a named family
 * at a point size. InUse reads the current choice from ModernFontService, and equality ignores
 * case in the family and treats sizes within 0.01 points as the same.
 */
using System;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ToolbarV2
{
    public sealed class FontChoice : IEquatable<FontChoice>
    {
        /// <summary>
        /// The private constructor is reached only here and through Custom, which rejects blank
        /// families, so IsDefault is true for this instance alone.
        /// </summary>
        public static readonly FontChoice Default = new FontChoice(null, 0);

        private FontChoice(string family, double points)
        {
            Family = family;
            Points = points;
        }

        public static FontChoice Custom(string family, double points)
        {
            if (string.IsNullOrWhiteSpace(family))
                throw new ArgumentException("A font needs a family.", "family");
            return new FontChoice(family, points);
        }

        public static FontChoice InUse()
        {
            if (ModernFontService.IsDefault) return Default;
            return Custom(ModernFontService.Family, ModernFontService.Points);
        }

        public bool IsDefault { get { return Family == null; } }

        public string Family { get; }

        public double Points { get; }

        public string Describe()
        {
            // Points is formatted with up to two decimals, so family Mono at 12 shows as "Mono 12
            // pt" and at 10.256 as "Mono 10.26 pt".
            return IsDefault
                ? "Default"
                : Family + " " + Points.ToString("0.##") + " pt";
        }

        public bool Equals(FontChoice other)
        {
            if (other == null) return false;
            if (IsDefault || other.IsDefault) return IsDefault && other.IsDefault;
            return string.Equals(Family, other.Family, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(Points - other.Points) < 0.01;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as FontChoice);
        }

        public override int GetHashCode()
        {
            // Only the family is hashed, because sizes that compare equal within 0.01 can still
            // differ and must share a hash.
            return IsDefault ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Family);
        }

        public override string ToString()
        {
            return Describe();
        }
    }
}
