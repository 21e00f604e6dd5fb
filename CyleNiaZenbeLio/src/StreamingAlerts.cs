/*
 * Declares the consumer-side contracts for four server-fed feeds: streaming alerts, OddsMaker
 * runs, top lists and history. Each interface pairs its data and status events with Start and
 * Stop. Each delegate passes the sending object back, so one handler can serve several feeds.
 * Config, WindowName and Columns describe the server's current view of a feed. In the
 * implementation below they can change after Start, and StreamingAlertsConfig announces each
 * change.
 */
using System.Collections.Generic;
using System.Xml;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    public delegate void StreamingAlertsData(List<RowData> data, StreamingAlerts source);

    public delegate void StreamingAlertsConfig(StreamingAlerts source);

    public interface StreamingAlerts
    {
        event StreamingAlertsData StreamingAlertsData;
        event StreamingAlertsConfig StreamingAlertsConfig;
        /// <summary>
        /// In StreamingAlertsImpl, Start registers the window and sends its config at once if
        /// connected. No rows arrive before Start.
        /// </summary>
        void Start();
        void Stop();

        string Config { get; }
        string WindowName { get; }
        IList<ColumnInfo> Columns { get; }
    }

    public interface OddsMaker
    {
        event OddsMakerProgress OddsMakerProgress;
        event OddsMakerProgressXml OddsMakerProgressXml;
        event OddsMakerStatus OddsMakerStatus;
        event OddsMakerDebug OddsMakerDebug;
        event OddsMakerCSV OddsMakerCSV;
        event OddsMakerCSVRow OddsMakerCSVRow;
        event OddsMakerCsvUrl OddsMakerCsvUrl;
        OddsMakerDisposition OddsMakerDisposition { get; }
        bool CanStart();
        void Start();
        void Stop();
    }
    public delegate void OddsMakerProgress(string progress, OddsMaker sender);

    public delegate void OddsMakerProgressXml(XmlNode progress, OddsMaker sender);

    public delegate void OddsMakerStatus(OddsMaker sender);

    public delegate void OddsMakerDebug(string debug, OddsMaker sender);

    public delegate void OddsMakerCSV(string csv, OddsMaker sender);

    public delegate void OddsMakerCSVRow(string csv, OddsMaker sender);

    public delegate void OddsMakerCsvUrl(string url, OddsMaker sender);

    /// <summary>
    /// simple Not started, Working and Done States for the oddsMaker
    /// </summary>
    public enum OddsMakerDisposition
    {
        NotStarted,
        Working,
        Done
    }

    public interface TopList
    {
        event TopListData TopListData;
        event TopListStatus TopListStatus;
        void Start();
        void Stop();
        TopListInfo TopListInfo { get; }
    }

    /// <summary>
    /// Follows the same pattern, adding HistoryDisposition and CanStart so callers can check the
    /// request state before starting.
    /// </summary>
    public interface History
    {
        event HistoryData HistoryData;
        event HistoryStatus HistoryStatus;
        HistoryDisposition HistoryDisposition { get; }

        bool CanStart();
        void Start();
        void Stop();

        string Config { get; }
        string WindowName { get; }
        IList<ColumnInfo> Columns { get; }
    }
}
