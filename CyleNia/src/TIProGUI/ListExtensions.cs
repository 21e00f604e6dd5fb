/*
 * Null-tolerant emptiness checks for sequences: a null source counts as empty, and Any stops at
 * the first element instead of counting them all.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI
{
    public static class ListExtensions
    {
        public static bool NotNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source != null && source.Any();
        }

        public static bool HasAny<T>(this IEnumerable<T> source) => source.NotNullOrEmpty();
        public static bool DoesNotHaveAny<T>(this IEnumerable<T> source) => !source.NotNullOrEmpty();
    }
}
