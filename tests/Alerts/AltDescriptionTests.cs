using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.Tests.Support;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Alerts
{
    public class AltDescriptionTests
    {
        // The alert rows the data server sends read, through the shipped ALERTS templates, as their
        // descriptions: the text of Send To > Twitter, the charts' alert marks and the alternate
        // description column.
        [Fact]
        public void AlertRowsFromTheServerAreFormattedIntoTheirDescriptions()
        {
            ShippedSettings.With(() =>
            {
                using (RunningStandIn standIn = new RunningStandIn())
                {
                    List<RowData> alerts = null;
                    StreamingAlerts stream = standIn.Master.StreamingAlertsManager.GetAlerts("form=1&show0=D_Symbol&WN=Moves");
                    stream.StreamingAlertsData += (data, source) => { if (data.Count > 0) alerts = data; };
                    stream.Start();
                    Assert.NotNull(RunningStandIn.Wait(() => alerts, 20));
                    stream.Stop();
                    Assert.All(alerts, alert =>
                    {
                        Assert.NotEqual("", alert.GetAsString(CommonAlertFields.DESCRIPTION, ""));
                        Assert.Equal(alert.GetAsString(CommonAlertFields.DESCRIPTION, ""), new DescriptionFormatter().FormatAltDescription(alert));
                    });
                }
            });
        }
    }
}
