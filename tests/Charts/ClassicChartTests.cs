using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.TIProGUI;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using Xunit;
using ClassicChart = CyleNia.TIProGUI.Charts;

namespace CyleNia.Tests.Charts
{
    // WinForms under Mono is not safe from parallel test threads: these run one at a time.
    [Collection("WinForms")]
    public class ClassicChartTests
    {
        private static Chart DrawnChart(ClassicChart chart)
        {
            return (Chart)typeof(ClassicChart).GetField("chart1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(chart);
        }

        /// <summary>
        /// The shipped CHARTS settings read as the start reads them, and the program's default
        /// connection on the stand-in.
        /// </summary>
        private static void WithShippedChartSettings(Action<RunningStandIn> test)
        {
            XmlDocument shipped = new XmlDocument();
            shipped.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GuiEnvironment.SETTINGS_FOLDER, "GlobalSettings.xml"));
            List<XmlNode> globalSettings = GuiEnvironment.GlobalSettings;
            GuiEnvironment.GlobalSettings = new List<XmlNode> { shipped.DocumentElement };
            ChartGlobalSettings.Initialize();
            using (RunningStandIn standIn = new RunningStandIn())
            {
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                try
                {
                    test(standIn);
                }
                finally
                {
                    foreach (ClassicChart chart in Application.OpenForms.OfType<ClassicChart>().ToList())
                        chart.Dispose();
                    GuiEnvironment.AddConnectionMaster("", null);
                    GuiEnvironment.GlobalSettings = globalSettings;
                    ChartGlobalSettings.Initialize();
                }
            }
        }

        // With the shipped settings a chart opened from the New menu (MainForm.OpenNew) and one
        // from Send to > Chart are drawn by the program, not left to the browser view, and draw the
        // stand-in's candles for their symbol, on a drawn chart made on this thread (one made on the connection's thread by a reply that came before the window
        // was shown is never painted).
        [Fact]
        public void NewAndSendToChartsDrawTheSymbolsCandles()
        {
            WithShippedChartSettings(standIn =>
            {
                // Five-minute candles come from the stand-in's live minutes, the first of which
                // starts with its first price move, a second after it starts.
                System.Threading.Thread.Sleep(1500);
                if (!LayoutManager.Instance().RestoreRuleTypes.Contains("CHART"))
                    ClassicChart.RegisterLayout();
                using (MainForm main = new MainForm())
                    main.OpenNew("CHART");
                GuiEnvironment.MAIN_FORM_OBJECT = null;
                ClassicChart fromMenu = Application.OpenForms.OfType<ClassicChart>().Single();
                ClassicChart.OpenNewCharts("ACME", null);
                ClassicChart sentTo = Application.OpenForms.OfType<ClassicChart>().Single(c => c != fromMenu);
                fromMenu.SetTheSymbol("CRST");

                foreach (ClassicChart chart in new[] { fromMenu, sentTo })
                {
                    Assert.True(Pump.Until(() => chart._priceSeries.Points.Count > 0));
                    Assert.True(DrawnChart(chart).Visible);
                    Assert.False(DrawnChart(chart).InvokeRequired);
                }
                Assert.StartsWith("CRST - ", fromMenu.Text);
                Assert.StartsWith("ACME - Acme Tools Inc.", sentTo.Text);
            });
        }

        // A symbol the server does not know gets no candles, and its title names no company,
        // also after a known symbol's (the symbol details come back empty for it).
        [Fact]
        public void AnUnknownSymbolsTitleNamesNoCompany()
        {
            WithShippedChartSettings(standIn =>
            {
                ClassicChart.OpenNewCharts("ACME", null);
                ClassicChart chart = Application.OpenForms.OfType<ClassicChart>().Single();
                Assert.True(Pump.Until(() => chart.Text.StartsWith("ACME - Acme Tools Inc.")));
                chart.SetTheSymbol("NOPE");
                Assert.True(Pump.Until(() => chart.Text.StartsWith("NOPE (")));
                Assert.Equal(0, chart._priceSeries.Points.Count);
            });
        }

        // A price label whose spot is where two fixed labels overlap is pushed past both of them,
        // and not back and forth between them for ever (the window would hang).
        [Fact]
        public void ALabelOnTwoOverlappingFixedLabelsIsPushedPastBoth()
        {
            WithShippedChartSettings(standIn =>
            {
                // As above, the first candle comes with the stand-in's first price move.
                System.Threading.Thread.Sleep(1500);
                ClassicChart.OpenNewCharts("ACME", null);
                ClassicChart chart = Application.OpenForms.OfType<ClassicChart>().Single();
                Assert.True(Pump.Until(() => chart._priceSeries.Points.Count > 0));
                Axis axis = DrawnChart(chart).ChartAreas[0].AxisY2;
                double height = (axis.Maximum - axis.Minimum) / 20;
                double middle = (axis.Maximum + axis.Minimum) / 2;
                var upper = new YAxisLabelAnnotation { Arrangeable = false, AxisY = axis, Y = middle + height / 2, Height = height };
                var lower = new YAxisLabelAnnotation { Arrangeable = false, AxisY = axis, Y = middle - height / 2, Height = height };
                var label = new YAxisLabelAnnotation { AxisY = axis, PreferredYValue = middle, Y = middle, Height = height };
                MethodInfo place = typeof(ClassicChart).GetMethod("PlaceYAxisAnnotation", BindingFlags.NonPublic | BindingFlags.Instance);
                var placing = new System.Threading.Thread(() => place.Invoke(chart, new object[] { label, new List<YAxisLabelAnnotation> { upper, lower } })) { IsBackground = true };
                placing.Start();
                Assert.True(placing.Join(TimeSpan.FromSeconds(10)), "the label is still being pushed");
                Assert.True(label.Y + label.Height < lower.Y);
            });
        }
    }
}
