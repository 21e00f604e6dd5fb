/*
 * Checks what RsOco.Decide returns for a buy leg and a short leg, each given as a state and a
 * quantity: a buy with any fill cancels the working short, a Filled buy is protected at once, and
 * a PartlyFilled one is not yet.
 */
using CyleNia.TIProGUI.ChartV2;
using Xunit;

namespace CyleNia.Tests.Charts
{
    public class RsOcoTests
    {
        [Fact]
        public void FilledBuyCancelsWorkingShortAndIsProtected()
        {
            RsOcoAction action = RsOco.Decide(RsLegState.Filled, 100, RsLegState.Working, 0);
            Assert.True(action.CancelShort);
            Assert.False(action.CancelBuy);
            Assert.True(action.ProtectBuy);
            Assert.False(action.Done);
        }

        [Fact]
        public void PartlyFilledBuyStillWorkingWaitsForProtection()
        {
            // The short is the same working leg as in the first test; only the buy's state and
            // quantity change, PartlyFilled and 40 instead of Filled and 100.
            RsOcoAction action = RsOco.Decide(RsLegState.PartlyFilled, 40, RsLegState.Working, 0);
            Assert.True(action.CancelShort);
            Assert.False(action.ProtectBuy);
        }
    }
}
