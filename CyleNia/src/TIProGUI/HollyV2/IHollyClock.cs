using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The market's clock (US Eastern) as the Holly views read it.</summary>
    public interface IHollyClock
    {
        /// <summary>Now, on the market's clock.</summary>
        DateTime NowEt { get; }

        /// <summary>Today's close, on the market's clock.</summary>
        DateTime CloseEt { get; }

        /// <summary>A server time on the market's clock.</summary>
        DateTime ToEt(DateTime serverTime);
    }
}
