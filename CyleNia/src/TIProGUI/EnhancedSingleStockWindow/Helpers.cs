using System;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow {
    /// <remarks>
    /// This class helps us standardize and avoid cruft throughout the module.
    /// First we make a static pass to unify multiple confusing naming schemes
    /// to a single generic WireName that allows us to easily repeat ourselves.
    /// </remarks>
    public static class DetailsHelper {
        /// <summary>
        /// Converts the colTitle (which is used by ColumnInfo) into
        /// a format used internally by Details to format numbers, etc.
        /// </summary>
        /// <param name="internalCode"></param>
        /// <returns></returns>
        public static string WireName(string internalCode) {
            return CommonAlertFields.GetFilterWireName(internalCode);
        }

        /// <summary>
        /// Converts the colTitle into a format used internally by
        /// Details to format numbers, etc.
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        public static string WireName(ColumnInfo column) {
            // Callers must pass a column with a usable InternalCode. The lookup result is used as
            // the RowData key.
            return WireName(column.InternalCode);
        }
    }
    public static class BusinessDays {
        /// <summary>
        /// Adds particular desired business days to datetime, aka it ignores weekends. 
        /// Happily considered best of the 4 answers here: https://stackoverflow.com/a/1044577 
        /// </summary>
        /// <param name="source"></param>
        /// <param name="businessDays">How many business days we want to add, excludes weekends.</param>
        /// <returns></returns>
        public static DateTime AddBusinessDays(this DateTime source, int businessDays) {
            // For a positive count, Monday maps to 0 and Sunday to 6. For a negative count, C# %
            // keeps the sign: Friday gives 0, Monday -4, Sunday -5, and Saturday -6.
            int dayOfWeek = businessDays < 0
                ? ((int)source.DayOfWeek - 12) % 7
                : ((int)source.DayOfWeek +  6) % 7;

            switch (dayOfWeek) {
            // Starting on Sunday when adding, one day is taken off, since Monday is reached by the
            // day's own step.
            case 6:
                businessDays--;
                break;
            
            // Starting on Saturday when subtracting, one day is added back, mirroring the Sunday
            // case.
            case -6:
                businessDays++;
                break;
            }

            // Each crossed weekend adds 2 calendar days. Example: Friday + 1 gives 1 + ((1 + 4) /
            // 5) * 2 = 3, which lands on Monday. Monday - 1 gives -1 + ((-1 - 4) / 5) * 2 = -3,
            // which lands on Friday.
            return source.AddDays(businessDays + ((businessDays + dayOfWeek) / 5) * 2);
        }
    } 
}
