using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.DockV2;
using CyleNia.TIProGUI.EndOfDayV2;
using CyleNia.TIProGUI.EocV2;
using CyleNia.TIProGUI.ExitDialogV2;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using Xunit;

namespace CyleNia.Tests.V2Shell
{
    /// <summary>
    /// The v2 parts the start joins (Program.Shell.cs), reached through the start's own steps:
    /// BeginWhileAway early in Program.Main, AttachToolbar once the main window is there.
    /// </summary>
    [Collection("WinForms")]
    public class StartPartsTests
    {
        private static void StartStep(string name, RunningStandIn standIn)
        {
            string dataDirectory = GuiEnvironment.DataDirectory;
            string folder = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            GuiEnvironment.DataDirectory = folder;
            typeof(Program).GetField("_connection", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, standIn?.Master);
            try
            {
                typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally
            {
                typeof(Program).GetField("_connection", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                GuiEnvironment.DataDirectory = dataDirectory;
                Directory.Delete(folder, true);
            }
        }

        // The start counts today in the streak, so the exit card has a streak to show.
        [Fact]
        public void TheStartCountsTodayInTheStreak()
        {
            StartStep("BeginWhileAway", null);
            Assert.True(DayStreak.Current >= 1);
        }

        // The v2 dock's Add menu holds every confirmed RBI/GBI window and can add a channel bar.
        [Fact]
        public void TheStartFillsTheDocksAddMenu()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                StartStep("AttachToolbar", standIn);
                PerformanceMonitorService.Stop();
                foreach (EocKind kind in EocKind.All(preview: false))
                    Assert.Contains(DockAddMenu.Items, item => item.Text == EocMenu.DockLabel(kind));
                Assert.NotNull(DockAddMenu.AddChannelBar);
            }
        }

        // The performance monitor runs from the start and makes the report its window shows.
        [Fact]
        public void TheStartRunsThePerformanceMonitor()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                StartStep("AttachToolbar", standIn);
                try
                {
                    Assert.True(PerformanceMonitorService.Running);
                    Assert.True(Pump.Until(() => null != PerformanceMonitorService.Latest, 15));
                }
                finally
                {
                    PerformanceMonitorService.Stop();
                }
            }
        }

        // What the monitor reports as exceeded is the worst number: a later Critical wins over an
        // earlier Warning, as the status does.
        [Fact]
        public void ThePerformanceReportNamesTheWorstNumberAsExceeded()
        {
            PerformanceCounts counts = new PerformanceCounts { GdiHandles = PerformanceRules.GdiCriticalLine };
            counts.Alerts.Windows = 6;
            PerformanceReport report = PerformanceRules.Evaluate(counts, null,
                type => type == "Alerts" ? new PerformanceMonitorSetting { WarningThreshold = 5, CriticalThreshold = 10 } : null, DateTime.Now);
            Assert.Equal(PerformanceLevel.Critical, report.Worst);
            Assert.Equal(PerformanceRules.GdiKey, report.ExceededField);
            Assert.Equal(PerformanceRules.GdiCriticalLine, report.ExceededThreshold);
        }

        // The end-of-day card's watch is made and started at the start (its first day recorded),
        // so the preview links reach it.
        [Fact]
        public void TheStartWatchesForTheEndOfDay()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            {
                EndOfDay before = EndOfDay.Instance;
                StartStep("AttachToolbar", standIn);
                PerformanceMonitorService.Stop();
                Assert.NotNull(EndOfDay.Instance);
                Assert.NotSame(before, EndOfDay.Instance);
                Assert.NotNull(EodStore.FirstSeen);
            }
        }
    }
}
