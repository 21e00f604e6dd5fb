using System;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// A window that streams alerts for one strategy, which other windows (OddsMaker) can read,
    /// follow and change.
    /// </summary>
    public interface IHoldAlertStrategy
    {
        /// <summary>
        /// The strategy's configuration string.
        /// </summary>
        string AlertStrategyConfig { get; }

        /// <summary>
        /// Raised when the window starts using another strategy.
        /// </summary>
        event Action AlertStrategyChanged;

        /// <summary>
        /// Makes the window stream this strategy.
        /// </summary>
        void SetAlertStrategy(string config);
    }
}
