using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace EvvoTia
{
    /// <summary>
    /// The core piece of the Brokerage Plus window: the state the other pieces share, the
    /// constructor, the broker loader and the members other code calls.
    /// </summary>
    public partial class Robot
    {
        /// <summary>
        /// Which price a PriceTick carries.
        /// </summary>
        public enum PriceType
        {
            Last,
            Ask,
            Bid
        }
    }
}
