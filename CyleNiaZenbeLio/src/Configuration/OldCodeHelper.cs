using System.Collections.Generic;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// Small collection helpers kept from the older client code.
    /// </summary>
    public static class OldCodeHelper
    {
        /// <summary>
        /// The set's items in an array; the order is the set's own order.
        /// </summary>
        public static string[] ToArray(HashSet<string> set)
        {
            string[] result = new string[set.Count];
            set.CopyTo(result);
            return result;
        }
    }
}
