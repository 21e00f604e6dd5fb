using System;
using CyleNia.TIProGUI.CBT;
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

        // The filter previews' sample stock: the table runs newest first, the bars oldest first, so today is the last.
        [Fact]
        public void SampleStockBarsRunOldestFirst()
        {
            var stock = new Instrument("MSFT", "Microsoft Corporation",
                "Aug 1, 2012\t29.58\t29.64\t29.21\t29.41\t31,254,700\t29.41\nJul 31, 2012\t29.48\t29.71\t29.33\t29.47\t37,620,900\t29.47\nnot a day");
            Assert.Equal(2, stock.Bars.Count);
            Assert.Equal(new DateTime(2012, 7, 31), stock.Bars[0].Date);
            Assert.Equal(29.58, stock.Bars[1].Open);
            Assert.Equal(31254700, stock.Bars[1].Volume);
        }
    }
}
