using System;
using System.Windows.Forms;
using CyleNia.TIProGUI;

namespace TIProPerformanceMonitorExtension
{
    /// <summary>
    /// The Performance Monitor window: the process's newest sample and the list of open chart windows.
    /// </summary>
    public class MonitorForm : Form
    {
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("PERFORMANCE_MONITOR");

        private readonly Label _sample = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        private readonly ChartMonitorControl _charts = new ChartMonitorControl { Dock = DockStyle.Fill };

        public MonitorForm()
        {
            // Sized in the 6x13 font units of the chart list's designer, so both scale alike with
            // the system font and the list's Refresh button stays inside the window.
            SuspendLayout();
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Text = "Performance Monitor";
            ClientSize = new System.Drawing.Size(345, 370);
            Controls.Add(_charts);
            Controls.Add(_sample);
            ResumeLayout(false);
            WindowIconCache.SetIcon(this);
            ShowSample();
            Monitor.Sampled += ShowSample;
            FormClosed += (sender, e) => Monitor.Sampled -= ShowSample;
        }

        private void ShowSample()
        {
            _sample.Text = string.Format("CPU {0:0.0}%   Memory {1:0.0} MB", Monitor.CpuPercent, Monitor.MemoryMB);
        }
    }
}
