using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.EnhancedSingleStockWindow;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.Tests.Support;
using Xunit;

namespace CyleNia.Tests.SingleStock
{
    [Collection("WinForms")]
    public class SingleStockDetailsTests
    {
        // With the embedded browser disabled, as the start disables it under Mono, a single-stock
        // window opened as the New menu opens it (MainForm.OpenNew) has the classic Details
        // control, and a symbol chosen in its symbol box gets the symbol's row from the server.
        [Fact]
        public void WithoutTheBrowserDetailsShowsTheChosenSymbolsRow()
        {
            // The shipped settings hold the new window's columns (NEW_SINGLE_STOCK_WINDOW_DEFAULT).
            ShippedSettings.With(ChooseASymbolInANewWindow);
        }

        private static void ChooseASymbolInANewWindow()
        {
            List<EnhancedSingleStockDockWindow> before = Application.OpenForms.OfType<EnhancedSingleStockDockWindow>().ToList();
            using (RunningStandIn standIn = new RunningStandIn())
            {
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                BrowserManager.CefSharpDisabled = true;
                try
                {
                    if (!LayoutManager.Instance().RestoreRuleTypes.Contains("SINGLE_STOCK_WINDOW"))
                        EnhancedSingleStockDockWindow.RegisterLayout();
                    using (MainForm main = new MainForm())
                        main.OpenNew("SINGLE_STOCK_WINDOW");
                    GuiEnvironment.MAIN_FORM_OBJECT = null;
                    using (EnhancedSingleStockDockWindow window = Application.OpenForms.OfType<EnhancedSingleStockDockWindow>().Single(f => !before.Contains(f)))
                    {
                        DetailsControl details = (DetailsControl)typeof(EnhancedSingleStockDockWindow)
                            .GetField("_detailsControl", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
                        Assert.NotNull(details);
                        details.Controls.OfType<SymbolLookupCombo>().Single().SetSymbol("ACME", true);
                        Control company = details.Controls.Find("lblCompanyName", true).Single();
                        Assert.True(Pump.Until(() => company.Text == "Acme Tools Inc. (NYSE:ACME)"), company.Text);
                        Assert.NotEmpty(details.Controls.Find("tblDetails", true).Single().Controls);
                    }
                }
                finally
                {
                    BrowserManager.CefSharpDisabled = false;
                    GuiEnvironment.AddConnectionMaster("", null);
                }
            }
        }
    }
}
