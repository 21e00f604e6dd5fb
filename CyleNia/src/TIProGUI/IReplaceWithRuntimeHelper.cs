using System.Collections.Generic;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Hands run-time replacements (for example the symbol) to objects that take them.
    /// </summary>
    public static class IReplaceWithRuntimeHelper
    {
        /// <summary>
        /// Sets Replacements when target is an IReplaceWithRuntime; anything else is left alone.
        /// </summary>
        public static bool TryReplaceWith(object target, Dictionary<string, object> replacements)
        {
            IReplaceWithRuntime replaceable = target as IReplaceWithRuntime;
            if (null == replaceable)
                return false;
            replaceable.Replacements = replacements;
            return true;
        }
    }
}
