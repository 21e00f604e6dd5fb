using System;
using CyleNia.TIProGUI.CompareCountV2;
using CyleNia.TIProGUI.PriceAlertsV2;
using Xunit;

namespace CyleNia.Tests.PriceAlerts
{
    public class PriceAlertsTests
    {
        // Compare Count: bullish's share is taken over everything counted; nothing counted is no share, not 50.
        [Fact]
        public void CompareCountShareIsOfEverythingCounted()
        {
            var model = new CompareCountModel(60, 0.5, 0.1);
            Assert.Null(model.OverallShare);
            DateTime now = new DateTime(2026, 12, 11, 10, 0, 0);
            model.Add(CompareSide.Bullish, 10, now);
            model.Add(CompareSide.Bearish, 30, now.AddSeconds(5));
            model.Add(CompareSide.Bearish, 0, now.AddSeconds(6));
            Assert.Equal(25.0, model.OverallShare.Value, 6);
            Assert.Equal(30, model.Total(CompareSide.Bearish));
            Assert.Single(model.Points);
        }

        // A price alert's notification: a ticked channel needs a usable address, an unticked one is not checked.
        [Fact]
        public void NotifyChoiceFlagsOnlyTheTickedChannelsAddresses()
        {
            var choice = new PriceAlertNotifyChoice { Email = true, EmailAddress = "trader@example", Text = false, Phone = "12" };
            Assert.Equal(new[] { "Enter the email address to send the alert to." }, choice.Problems());
            choice.EmailAddress = "trader@example.com";
            choice.Text = true;
            choice.Phone = "(555) 010-123";
            Assert.Single(choice.Problems());
            choice.Phone = "(555) 010-1234";
            Assert.Empty(choice.Problems());
            Assert.Equal("Email and text", choice.Summary);
        }
    }
}
