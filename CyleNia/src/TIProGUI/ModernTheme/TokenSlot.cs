using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Installs a token dictionary as a single merged dictionary, replacing an earlier one
    /// of the same type in place.
    /// </summary>
    internal static class TokenSlot
    {
        // Returns true when the resources changed.
        public static bool Put(ResourceDictionary resources, ResourceDictionary tokens)
        {
            List<object> shadowed = null;
            // Local entries would hide the merged tokens, so they are removed.
            if (resources.Count > 0)
            {
                foreach (var key in resources.Keys)
                {
                    // Any local key that the token set also defines would override the merged
                    // value, so it is collected for removal.
                    if (tokens.Contains(key))
                    {
                        if (shadowed == null)
                            shadowed = new List<object>();
                        shadowed.Add(key);
                    }
                }
            }
            if (shadowed != null)
            {
                // Removal happens after the scan because the key collection cannot change while it
                // is being enumerated.
                foreach (var key in shadowed)
                    resources.Remove(key);
            }
            var merged = resources.MergedDictionaries;
            for (var i = 0; i < merged.Count; i++)
            {
                // Only one token dictionary is kept: the first one of the same type is replaced
                // and any others are left in place.
                if (merged[i] != null && merged[i].GetType() == tokens.GetType())
                {
                    if (ReferenceEquals(merged[i], tokens))
                        return shadowed != null;
                    merged[i] = tokens;
                    return true;
                }
            }
            merged.Add(tokens);
            return true;
        }

        // Writes the value unless an equal one is already there.
        public static void Set(ResourceDictionary resources, object key, object value)
        {
            if (resources.Contains(key) && Same(resources[key], value))
                return;
            resources[key] = value;
        }

        static bool Same(object held, object value)
        {
            if (held is SolidColorBrush heldBrush && value is SolidColorBrush valueBrush)
                return heldBrush.Color == valueBrush.Color && heldBrush.Opacity == valueBrush.Opacity
                    && heldBrush.Transform == null && valueBrush.Transform == null
                    && heldBrush.RelativeTransform == null && valueBrush.RelativeTransform == null;
            return Equals(held, value);
        }
    }
}
