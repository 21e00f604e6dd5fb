using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    [Collection("WinForms")]
    public class WhyNoMatchTests
    {
        // Missing Symbol Check on an alert window opens a window of the same strategy for that
        // one symbol, its filters and alerts dropped and the heartbeat alert added, so the symbol shows.
        [Fact]
        public void WhyNoMatchOpensTheStrategyForTheOneSymbol()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (AlertForm form = new AlertForm(standIn.Master, "form=1&MinPrice=100&Sh_NHP=on&show0=D_Symbol&show1=Price&col_ver=1&WN=Mine"))
            {
                form.Show();
                // It asks for the program's default connection, as the start registers it.
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                try
                {
                    new WhyNoMatch(form, "CRST", false);
                    AlertForm opened = Pump.For(() => Application.OpenForms.OfType<AlertForm>().FirstOrDefault(f => f != form));
                    Assert.NotNull(opened);
                    using (opened)
                    {
                        string config = opened.GetConfigString();
                        Assert.Contains("SingleSymbol=CRST", config);
                        Assert.Contains("Sh_HB=on", config);
                        Assert.DoesNotContain("Sh_NHP=on", config);
                        Assert.Contains("WN=Mine", config);
                    }
                }
                finally
                {
                    GuiEnvironment.AddConnectionMaster("", null);
                }
            }
        }
    }
}
