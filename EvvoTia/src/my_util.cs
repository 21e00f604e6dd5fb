/*
 * Defines two enums with explicit integer values, one naming order sources and one naming
 * stop-loss kinds.
 */
namespace EvvoTia
{
    public enum TradeOrderSource
    {
        /// <summary>
        /// Zero is the default for any unset field of this enum, so a source left unset reads as
        /// unknown.
        /// </summary>
        unknown = 0,
        ai_exit = 1,
        execution_panel = 2,
        auto = 3,
        trade_menu = 4,
        button_cancel = 5,
        button_limit_out = 6,
        stop_exit = 7,
        button_flatten = 8,
        button_half = 9,
        button_reverse = 10,
        button_double = 11,
        add_stop = 12,
        add_target = 13,
        add_timestop = 14,
        reduce_risk = 15,
        profit_save = 16,
        button_custom = 17,
        holly_risk_on = 18,
        holly_risk_off = 19,
        holly_full_risk = 20,
        chart = 21,
        order_entry = 22,
        custom_row_data = 23,
        money_machine = 24,
    }

    public enum TradeStopLossType
    {
        /// <summary>
        /// As the zero value, None is what an uninitialized stop-loss type holds.
        /// </summary>
        None = 0,
        Percent = 1,
        Dollars = 2,
        Filter = 3,
    }
}
