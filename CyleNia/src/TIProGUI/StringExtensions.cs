/*
 * Extension helpers for null-or-empty tests and ordinal case-insensitive comparisons.
 * Response.IsValid relies on HasValue.
 */
using System;

namespace CyleNia.TIProGUI
{
    public static class StringExtensions
    {
        public static bool HasValue(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>Null or "": the opposite of HasValue.</summary>
        public static bool DoesNotHaveValue(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// The static string.Equals accepts null on either side, so two nulls are equal.
        /// </summary>
        public static bool EqualsIgnoreCase(this string value, string toCompare)
        {
            return string.Equals(value, toCompare, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This is an instance call, so a null value throws NullReferenceException.
        /// </summary>
        public static bool StartWithIgnoreCase(this string value, string toCompare)
        {
            return value.StartsWith(toCompare, StringComparison.OrdinalIgnoreCase);
        }
    }
}
