using System;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.Treemap
{
    /// <summary>
    /// The top list's treemap: maps the list's rows onto <see cref="TreemapView"/>, with the tile limit,
    /// value versus daily change, and the column the values come from.
    /// </summary>
    public class TreemapControl : TreemapView
    {
        // How many tiles the treemap shows.
        private const int DataPointsToShow = 25;

        /// <summary>
        /// The daily change column, used when no other column is chosen.
        /// </summary>
        private const string DefaultFilterCode = "c_FCP";

        private const string DefaultFilterUnits = "%";

        /// <summary>The source the list holds, kept for the form callbacks and the link channel</summary>
        private readonly ITreemapSource _source;

        public TreemapControl(ITreemapSource source)
        {
            this._source = source;
            // This limits the treemap to 25 tiles.
            this.MaxTiles = DataPointsToShow;

            this.SymbolClicked += this.SendToLinkChannel;
            this.MenuRequested += () => this._source?.ShowContextMenu();
            // A left press on the treemap closes the list form's context menu, if the source is a
            // TopListForm.
            this.BodyClicked += () => (this._source?.GetAsForm() as TopListForm)?.HideContextMenu();
        }

        /// <summary>
        /// The code of the daily change column
        /// </summary>
        public string FCPCode { get; set; } = DefaultFilterCode;

        private string _filterCode = DefaultFilterCode;

        /// <summary>
        /// This does double duty. One is as a source code to gather data from. The other as a hint as to
        /// what data we're displaying.  For example: "c_FCP"
        /// </summary>
        public string FilterCode
        {
            get => this._filterCode;
            set
            {
                // This is set externally when a new board is created.
                // However if we get the default value of "c_D_Symbol" the treemap should not be enabled. So set the default values of c_FCP.
                // Also if we are told to use the c_FCP treemap code then set the default units to show a percentage.
                if (value == "c_D_Symbol")
                {
                    // "c_D_Symbol" is the symbol column, which has no value to size tiles by. It
                    // falls back to the daily change, shown in percent.
                    this._filterCode = DefaultFilterCode;
                    this.SetUnits(DefaultFilterUnits);
                }
                else
                {
                    this._filterCode = string.IsNullOrEmpty(value) ? DefaultFilterCode : value;
                }

                // The value is a change when it is the daily change itself.
                this.ValueIsChange = this._filterCode == this.FCPCode;
            }
        }

        public string FilterUnits
        {
            get => this.Units;
            set => this.Units = value;
        }

        /// <summary>Sets the units shown with the values.</summary>
        /// <param name="units">A string containing the units value to show</param>
        public void SetUnits(string units)
        {
            this.Units = units;
        }

        /// <summary>This is called when the treemap object is created and just after the source is set.</summary>
        public void NewChart()
        {
            this.UpdateChart();
        }

        /// <summary>Updates the chart with the latest data.</summary>
        public void UpdateChart()
        {
            if (this._source?.BoundList == null) return;

            // Snapshot the row set so we never enumerate it while the app thread is adding to it.
            RowData[] rows;
            // ToArray throws InvalidOperationException if the list changes while it is being
            // copied. That poll is skipped.
            try { rows = _source.BoundList.ToArray(); }
            catch (InvalidOperationException) { return; }          // a concurrent add; a later poll catches it

            // A missing value sizes the tile as 0. A missing daily change is NaN, so it can be
            // told apart from a true 0.
            this.SetRows(rows.Select(r => new ClassicTreemapRow(
                CommonAlertFields.GetSymbol(r, ""),
                r.GetAsDouble(this._filterCode, 0),
                r.GetAsDouble(FCPCode, double.NaN))));
        }

        /// <summary>
        /// Kept for callers; the layout is fixed, so there is nothing to resize.
        /// </summary>
        public void SetChartSize(bool onDelay = false)
        {
        }

        /// <summary>
        /// We currently don't need any clearup code. This is included just in case we find a problem.
        /// </summary>
        public void Cleanup()
        {
        }

        /// <summary>
        /// Send the passed stock symbol to the selected link channel.
        /// </summary>
        /// <param name="symbol">Stock symbol</param>
        private void SendToLinkChannel(String symbol)
        {
            // Without a link channel from the source, the default channel is used.
            var linkChannel = (this._source as ISymbolLinkingChannel)?.GetLinkChannel() ?? SymbolLinkChannels.DefaultLinkChannel;
            // The dock window ID comes from the source's form; a null source gives a null form.
            var dockWindowId = GuiEnvironment.GetDockWindowID(this._source?.GetAsForm());

            Link(symbol, linkChannel, dockWindowId);
        }

        public static void Link(String symbol, String linkChannel, String dockWindowID)
        {
            // Work out the exchange once here.
            IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster("");
            // Each send is recorded under the "SS" use case before the symbol goes out.
            GuiEnvironment.RecordExternalLinkingUseCase(symbol, "SS", connectionMaster?.SendManager);
            var symbolInfo = connectionMaster?.SymbolDetailsCacheManager.Request(symbol);

            // An unknown exchange is sent as an empty string.
            GuiEnvironment.sendSymbolToExternalConnector(symbol, symbolInfo?.Exchange ?? "", "", null, null, false, "", false, linkChannel, dockWindowID);
        }
    }
}
