/*
 * Lists the open Charts forms in a list box and lets the user rebuild that list with the Refresh
 * button. Each list entry pairs a chart form with its title text. The list box is bound to a
 * BindingList, so changes to that list show up in the control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI;

namespace TIProPerformanceMonitorExtension
{
    public partial class ChartMonitorControl : UserControl
    {
        private BindingList<ChartListItem> _chartsList = new BindingList<ChartListItem>();

        public ChartMonitorControl()
        {
            InitializeComponent();
            // The list is filled before it is bound to the list box, so the first display already
            // shows the open charts.
            LoadCharts();

            lstCharts.DataSource = _chartsList;
            // This must match the ChartListItem property name "name" exactly, or the list box will
            // not show the titles.
            lstCharts.DisplayMember = "name";
        }

        private void LoadCharts()
        {
            // Each load discards the old entries and builds new ones.
            _chartsList.Clear();

            // Disposed forms are skipped, so closed charts do not appear.
            foreach (var chart in Application.OpenForms.OfType<Charts>().Where(x => !x.IsDisposed).ToList())
            {
                var chartItem = new ChartListItem { name = chart.Text, chart = chart };

                AddChart(chartItem);
            }
        }

        private void AddChart(ChartListItem chartItem)
        {
            _chartsList.Add(chartItem);
        }

        private void RemoveChart(ChartListItem chartItem)
        {
            _chartsList.Remove(chartItem);
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            LoadCharts();
        }

        private void lstCharts_SelectedIndexChanged(object sender, EventArgs e)
        {
        }
    }

    public class ChartListItem
    {
        public string name { get; set; }

        private Charts _chart;
        public Charts chart
        {
            get
            {
                return _chart;
            }
            set
            {
                // Each chart that is set is subscribed, so the item's name follows later title
                // changes of that form.
                _chart = value;
                _chart.TextChanged += chart_TextChanged;
            }
        }

        private void chart_TextChanged(object sender, EventArgs e)
        {
            name = ((Form)sender).Text;
        }
    }
}
