using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The market pulse (breadth of the market) behind the strategy view.</summary>
    public interface IPulseFeed : IDisposable
    {
        event Action Changed;

        PulseSnapshot Snapshot { get; }

        void Start();

        void Stop();
    }
}
