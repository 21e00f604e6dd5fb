using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Today's Holly signals and strategies, kept up to date; Changed fires on each update.</summary>
    public interface IHollyTodayFeed : IDisposable
    {
        event Action Changed;

        /// <summary>A line saying how the feed stands, for the status bar.</summary>
        string Status { get; }

        IReadOnlyList<TodaySignal> Signals { get; }

        IReadOnlyList<StrategyRow> Strategies { get; }

        void Start();

        void Stop();
    }
}
