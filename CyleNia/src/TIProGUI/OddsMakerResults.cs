using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using LumenWorks.Framework.IO.Csv;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The classic OddsMaker results window. It starts the run the config window asked for,
    /// shows its progress, and lists the trades of the CSV the server sends back. Also the
    /// place of the rules every OddsMaker window reads results files by.
    /// </summary>
    public class OddsMakerResults : Form
    {
        /// <summary>The icon all OddsMaker windows share.</summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("ODDSMAKER");

        private readonly OddsMakerRequest _request;
        private readonly Form _owner;
        private readonly OddsMakerConfiguration.OddsMakerConfigMemento _settings;
        private CyleNia.ZenbeLio.OddsMaker _oddsMaker;
        private readonly RichTextBox _status = new RichTextBox();
        private readonly DataGridView _grid = new DataGridView();
        private List<OddsMakerTradeRecord> _tradeRecords = new List<OddsMakerTradeRecord>();

        /// <summary>Starts the run at once; the window shows when the first reply arrives.</summary>
        public OddsMakerResults(OddsMakerRequest request, IConnectionMaster connectionMaster, Form owner,
            string windowName, OddsMakerConfiguration.OddsMakerConfigMemento settings)
        {
            _request = request;
            _owner = owner;
            _settings = settings;
            Text = "OddsMaker results: " + windowName;
            Width = 760;
            Height = 480;
            _status.Dock = DockStyle.Top;
            _status.Height = 24;
            _status.ReadOnly = true;
            _status.BorderStyle = BorderStyle.None;
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.AllowUserToAddRows = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            Controls.Add(_grid);
            Controls.Add(_status);
            WindowIconCache.SetIcon(this);
            FormClosed += delegate { StopRun(); };
            if (connectionMaster == null) return;
            // Made here, on the caller's thread, so the server's replies can be posted to it.
            CreateHandle();
            _oddsMaker = connectionMaster.OddsMakerManager.GetOddsMaker(request);
            _oddsMaker.OddsMakerProgress += delegate(string progress, CyleNia.ZenbeLio.OddsMaker sender) { Post(() => { _status.Rtf = progress; Show(); }); };
            _oddsMaker.OddsMakerProgressXml += delegate(XmlNode progress, CyleNia.ZenbeLio.OddsMaker sender) { Post(() => { _status.Text = ProgressText(progress); Show(); }); };
            _oddsMaker.OddsMakerCSV += delegate(string csv, CyleNia.ZenbeLio.OddsMaker sender) { Post(() => { SetCSV(csv); Show(); }); };
            _oddsMaker.Start();
        }

        /// <summary>
        /// The words of a progress message sent in XML mode: an ERROR's MESSAGE, else the text.
        /// </summary>
        public static string ProgressText(XmlNode progress)
        {
            if (progress == null) return "";
            if (progress.Name == "ERROR") return XmlHelper.Property(progress, "MESSAGE", "");
            return progress.InnerText.Trim();
        }

        /// <summary>The trades of the results shown, one record per CSV row, in file order.</summary>
        public List<OddsMakerTradeRecord> TradeRecords { get { return _tradeRecords; } }

        /// <summary>Shows the trades of a results file (the server's CSV).</summary>
        public void SetCSV(string csv)
        {
            bool usingStop = _settings != null && _settings.UseStopLoss;
            bool usingTarget = _settings != null && _settings.UseProfitTarget;
            bool isLong = _request.SuccessDirectionUp;
            var records = new List<OddsMakerTradeRecord>();
            string[] headers = new string[0];
            using (var reader = new CsvReader(new StringReader(csv ?? ""), true))
            {
                reader.MissingFieldAction = MissingFieldAction.ReplaceByEmpty;
                try { headers = reader.GetFieldHeaders(); }
                catch { headers = new string[0]; }
                while (headers.Length > 0 && reader.ReadNextRecord())
                {
                    OddsMakerTradeRecord record;
                    try { record = GetTradeFromCsvRecord(reader, isLong, usingStop, usingTarget); }
                    catch { record = null; }
                    if (record == null) continue;
                    for (int i = 0; i < headers.Length; i++)
                        record.AddFilter(headers[i], reader[i]);
                    records.Add(record);
                }
            }
            _tradeRecords = records;
            _grid.Columns.Clear();
            foreach (string header in headers)
                _grid.Columns.Add(header, header);
            foreach (OddsMakerTradeRecord record in records)
                _grid.Rows.Add(headers.Select(h => (object)record.GetFilterValue(h)).ToArray());
            _status.Text = records.Count + " trades";
        }

        /// <summary>
        /// The trade of the reader's current row, or null when the row has no symbol or no entry.
        /// Times are time_t on the server's clock; the stop and target are read only when asked for.
        /// </summary>
        public static OddsMakerTradeRecord GetTradeFromCsvRecord(CsvReader csvReader, bool isLong, bool usingStop, bool usingTarget)
        {
            string symbol = csvReader[OddsMakerResultsConstants.FieldSymbol];
            DateTime? entryTime = ServerFormats.DecodeServerTime(csvReader[OddsMakerResultsConstants.FieldEntryTimeTimeT]);
            double entryPrice, exitPrice;
            if (string.IsNullOrWhiteSpace(symbol) || !entryTime.HasValue
                || !ServerFormats.TryParse(csvReader[OddsMakerResultsConstants.FieldEntryPrice], out entryPrice)
                || !ServerFormats.TryParse(csvReader[OddsMakerResultsConstants.FieldExitPrice], out exitPrice))
                return null;
            var record = new OddsMakerTradeRecord
            {
                Symbol = symbol.Trim(),
                Long = isLong,
                EntryTime = entryTime.Value,
                EntryPrice = entryPrice,
                ExitPrice = exitPrice,
                ExitReason = csvReader[OddsMakerResultsConstants.FieldExitReason],
            };
            // A file without an exit time leaves it at the minimum; the loader treats that as
            // unknown.
            if (csvReader.GetFieldIndex(OddsMakerResultsConstants.FieldExitTimeTimeT) >= 0)
            {
                DateTime? exitTime = ServerFormats.DecodeServerTime(csvReader[OddsMakerResultsConstants.FieldExitTimeTimeT]);
                if (exitTime.HasValue) record.ExitTime = exitTime.Value;
            }
            double price;
            if (usingStop && ServerFormats.TryParse(csvReader[OddsMakerResultsConstants.FieldStopLossPrice], out price))
                record.StopLossPrice = price;
            if (usingTarget && ServerFormats.TryParse(csvReader[OddsMakerResultsConstants.FieldProfitTargetPrice], out price))
                record.ProfitTargetPrice = price;
            return record;
        }

        /// <summary>
        /// Drops the trades that overlap an earlier trade in the same symbol: a trade is kept only
        /// when it starts at or after the exit of the last kept trade in that symbol. Expects the
        /// list in entry-time order and keeps that order.
        /// </summary>
        public static List<OddsMakerTradeRecord> DeduplicateTrades(List<OddsMakerTradeRecord> byEntry)
        {
            var result = new List<OddsMakerTradeRecord>();
            var busyUntil = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            foreach (OddsMakerTradeRecord record in byEntry)
            {
                string symbol = record.Symbol ?? "";
                DateTime until;
                if (busyUntil.TryGetValue(symbol, out until) && record.EntryTime < until) continue;
                busyUntil[symbol] = record.ExitTime > record.EntryTime ? record.ExitTime : record.EntryTime;
                result.Add(record);
            }
            return result;
        }

        private void StopRun()
        {
            if (_oddsMaker == null) return;
            _oddsMaker.Stop();
            _oddsMaker = null;
        }

        private void Post(Action action)
        {
            if (IsDisposed) return;
            if (IsHandleCreated && InvokeRequired) BeginInvoke(action);
            else if (_owner != null && _owner.IsHandleCreated && _owner.InvokeRequired) _owner.BeginInvoke(action);
            else action();
        }
    }
}
