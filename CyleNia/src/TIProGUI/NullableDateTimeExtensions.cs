/*
 * Adds a readable negated HasValue check for nullable DateTime values.
 */
using System;

namespace CyleNia.TIProGUI
{
    public static class NullableDateTimeExtensions
    {
        public static bool DoesNotHaveValue(this DateTime? value) => !value.HasValue;
    }
}
