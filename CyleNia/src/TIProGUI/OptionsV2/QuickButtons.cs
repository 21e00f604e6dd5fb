using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// Makes and compares copies of the quick-button setups.  The copy and
    /// the comparison walk the public fields of a setup.
    /// </summary>
    public static class QuickButtons
    {
        /// <summary>
        /// This is read once per type. Only public instance fields are copied and compared;
        /// properties and non-public fields are not.
        /// </summary>
        static readonly FieldInfo[] Fields = typeof(QuickButtonSetup)
            .GetFields(BindingFlags.Public | BindingFlags.Instance);

        /// <summary>A field-by-field copy (null in, null out).</summary>
        public static QuickButtonSetup Clone(QuickButtonSetup setup)
        {
            if (setup == null) return null;
            var copy = new QuickButtonSetup();
            foreach (var field in Fields)
                field.SetValue(copy, field.GetValue(setup));
            return copy;
        }

        /// <summary>A copy of a list of setups.</summary>
        public static List<QuickButtonSetup> CloneAll(IEnumerable<QuickButtonSetup> list) =>
            list == null ? new List<QuickButtonSetup>() : list.Select(Clone).ToList();

        /// <summary>True if every field of the two setups is the same; colors are compared by ARGB.</summary>
        public static bool Same(QuickButtonSetup a, QuickButtonSetup b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            foreach (var field in Fields)
            {
                object x = field.GetValue(a), y = field.GetValue(b);
                // Color.Equals also compares names and how the color was made, so two colors with
                // the same ARGB value could count as different. Comparing ToArgb values avoids
                // that.
                bool same = x is System.Drawing.Color && y is System.Drawing.Color
                    ? ((System.Drawing.Color)x).ToArgb() == ((System.Drawing.Color)y).ToArgb()
                    : Equals(x, y);
                if (!same) return false;
            }
            return true;
        }

        /// <summary>True if the two lists have the same setups in the same order.</summary>
        public static bool SameAll(IList<QuickButtonSetup> a, IList<QuickButtonSetup> b)
        {
            if (ReferenceEquals(a, b)) return true;
            // A null list counts as zero items, so a null list and an empty list are the same.
            int la = a == null ? 0 : a.Count, lb = b == null ? 0 : b.Count;
            if (la != lb) return false;
            for (int i = 0; i < la; i++)
                if (!Same(a[i], b[i])) return false;
            return true;
        }
    }
}
