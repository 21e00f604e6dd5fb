using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Newtonsoft.Json.Linq;
using CyleNia.Logging;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// Where the picks come from: read on a timer in the background, cached on disk, and announced
    /// once per pick.
    /// </summary>
    public static class StrategyPicksFeed
    {
        // ---- Configuration: where the picks come from, and where we keep what arrived -----------------
        /// <summary>How often a running application looks again.</summary>
        public static readonly TimeSpan Every = TimeSpan.FromMinutes(5);

        /// <summary>A file in the data folder read when no address is configured.</summary>
        public const string LocalFileName = "STRATEGY_PICKS.json";

        /// <summary>What actually arrived last, so the page shows something at once.</summary>
        public const string CacheFileName = "STRATEGY_PICKS_CACHE.json";

        /// <summary>The last picks read, or null before anything has been read.</summary>
        private static List<StrategyPick> _current;

        /// <summary>The periodic look.</summary>
        private static System.Windows.Forms.Timer _timer;

        /// <summary>Set while a read is on its way, so there is never a second one.</summary>
        private static int _fetching;

        /// <summary>The Control a read marshals back into.</summary>
        private static Control _ui;

        /// <summary>
        /// Guards _current, which the worker thread and the UI thread both reach through Take and
        /// Current.
        /// </summary>
        private static readonly object Lock = new object();

        /// <summary>Where the picks are read from. Left null, or not an absolute address, the local file
        /// in the data folder is read instead.</summary>
        public static Func<string> Address { get; set; }

        /// <summary>Where this installation keeps what it has read and what it has announced - by default
        /// where the trader's layouts live.</summary>
        public static Func<string> DataFolder { get; set; } = () =>
        {
            try { return LayoutManager.Instance().Directory; }
            catch (Exception) { return null; }
        };

        /// <summary>The network, replaceable.</summary>
        public static ChannelBarV2.IChannelWeb Web { get; set; } = new ChannelBarV2.ChannelWeb();

        /// <summary>The last thing that arrived, parsed - the cached copy until a read comes back, and
        /// empty when nothing ever has.</summary>
        public static IReadOnlyList<StrategyPick> Current
        {
            get
            {
                lock (Lock)
                {
                    // The cache on disk is read only once, lazily; after that only Take or Reset
                    // change what Current returns.
                    if (_current == null)
                        _current = StrategyPicks.Parse(ReadFile(CacheFileName)) ?? new List<StrategyPick>();
                    return _current;
                }
            }
        }

        /// <summary>Raised when what has arrived has changed.</summary>
        public static event Action Changed;

        /// <summary>
        /// Raised with the picks that should be announced, when there are any.
        /// </summary>
        public static event Action<IReadOnlyList<StrategyPick>> Arrived;

        /// <summary>
        /// Begin asking for the picks periodically. Only the first call does anything.
        /// </summary>
        public static void Start(Control ui)
        {
            if (_timer != null || ui == null)
                return;
            _ui = ui;
            // A Windows Forms timer ticks on the UI thread, so Refresh is always started from
            // there; five minutes is 300000 milliseconds.
            _timer = new System.Windows.Forms.Timer { Interval = (int)Every.TotalMilliseconds };
            _timer.Tick += (s, e) => Refresh();
            _timer.Start();
            // The first read starts at once rather than waiting one interval.
            Refresh();
        }

        /// <summary>Ask for the picks now, on a background thread. <see cref="Take"/> is run on the
        /// Control given to <see cref="Start"/> when there is one.</summary>
        public static void Refresh()
        {
            // Exchange sets the flag and returns the old value in one step, so two ticks or a tick
            // and a publish cannot both start a read.
            if (Interlocked.Exchange(ref _fetching, 1) == 1)
                return;              // there is only ever one read on the way
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var text = Fetch();
                    var picks = StrategyPicks.Parse(text);
                    // A null from Parse also covers a missing local file or no answer from the
                    // network, so the picks already held stay in place.
                    if (picks == null)
                        return;      // no answer is not a wrong one: keep what we have
                    var ui = _ui;
                    // With no live control, Take runs on the worker thread; handlers of Changed
                    // and Arrived then run there too.
                    if (ui == null || ui.IsDisposed) Take(picks, text);
                    else ui.BeginInvoke(new Action(() => Take(picks, text)));
                }
                catch (Exception ex) { TILogger.Error("The strategy picks could not be read: " + ex.Message, ex); }
                finally { Interlocked.Exchange(ref _fetching, 0); }
            });
        }

        private static string Fetch()
        {
            // The configured address first, when it is an absolute one; otherwise the local file.
            var ours = Address?.Invoke();
            Uri at = null;
            // A relative or malformed address leaves at null and falls back to the local file.
            if (!string.IsNullOrWhiteSpace(ours)) Uri.TryCreate(ours.Trim(), UriKind.Absolute, out at);
            if (at == null)
            {
                var local = PathOf(LocalFileName);
                if (local == null || !File.Exists(local))
                    return null;
                // The local file is read through the same Web object as the network, as a file
                // URI.
                at = new Uri(local);
            }
            return Web.GetText(at, out _);
        }

        /// <summary>Accept a document: remember it, keep it on disk, raise <see cref="Changed"/> when it is
        /// different, and raise <see cref="Arrived"/> with the picks not announced before - recording on
        /// disk that they have been.</summary>
        public static void Take(List<StrategyPick> picks, string text)
        {
            bool changed;
            lock (Lock)
            {
                // The first Take always counts as a change, even if the cache held the same picks.
                changed = _current == null || !Same(_current, picks);
                _current = picks;
                Answered = true;
            }
            // The raw text is kept rather than the parsed picks, so the next start parses it the
            // same way.
            WriteFile(CacheFileName, text);
            // A record that could not be read and a record never written both count as a first read.
            var told = ReadTold(out var firstRead);
            var fresh = StrategyPicks.ToAnnounce(picks, told, firstRead);
            // Every pick received is recorded as told, not only the announced ones, so on a first
            // read all current picks are marked and none are announced later.
            foreach (var p in picks) told.Add(p.Id);
            WriteTold(told);
            if (changed) Changed?.Invoke();
            if (fresh.Count > 0) Arrived?.Invoke(fresh);
        }

        /// <summary>
        /// Kind, Added, Announce and Icon are left out of the comparison, so a change in only those
        /// does not raise Changed; order matters.
        /// </summary>
        private static bool Same(IReadOnlyList<StrategyPick> a, IReadOnlyList<StrategyPick> b) =>
            a.Count == b.Count && a.Zip(b, (x, y) =>
                x.Id == y.Id && x.Config == y.Config && x.Title == y.Title && x.Note == y.Note && x.Shelf == y.Shelf
                && x.From == y.From && x.Until == y.Until && x.ShareCode == y.ShareCode && x.Payload == y.Payload
                && x.Recipe == y.Recipe).All(s => s);

        /// <summary>Whether a read has come back. False until the first one does; reset by
        /// <see cref="Reset"/>.</summary>
        public static bool Answered { get; private set; }

        /// <summary>Clear everything the feed holds: the picks, the timer, the control and the handlers.</summary>
        public static void Reset()
        {
            lock (Lock) _current = null;
            Answered = false;
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
            _ui = null;
            // Clearing the events drops every subscriber, so anyone listening must subscribe again
            // after a Reset.
            Changed = null;
            Arrived = null;
        }

        // ---- Publishing a pick ------------------------------------------------------------------------

        /// <summary>Where a pick is published to. Empty, or not an absolute address, means the entry goes
        /// on the clipboard instead.</summary>
        public static Func<string> PublishAddress { get; set; }

        /// <summary>
        /// Posts an entry to an address and says whether it was taken. Replaceable, so the posting can be
        /// done without the network.
        /// </summary>
        public static Func<Uri, string, bool> Poster { get; set; } = PostJson;

        /// <summary>
        /// One client is shared by every post so connections are reused; a post that takes longer
        /// than twenty seconds throws and is treated as not taken.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Posts the entry as application/json.
        /// </summary>
        private static bool PostJson(Uri address, string json)
        {
            using (var content = new StringContent(json ?? "", Encoding.UTF8, "application/json"))
            using (var response = Http.PostAsync(address, content).GetAwaiter().GetResult())
                return response.IsSuccessStatusCode;
        }

        /// <summary>Publish one entry. The post runs on a worker thread; done (outcome, message) is raised
        /// on the caller's SynchronizationContext when there is one.
        /// When there is nothing to publish to, or the server does not take it, the entry goes on the
        /// clipboard instead and the user is told what to do with it.</summary>
        public static void Publish(string entryJson, Action<PublishOutcome, string> done)
        {
            // Captured on the calling thread because the worker thread has no context of its own.
            var here = SynchronizationContext.Current;   // null means call back inline
            Action<PublishOutcome, string> report = (outcome, line) =>
            {
                if (here != null) here.Post(_ => done?.Invoke(outcome, line), null);
                else done?.Invoke(outcome, line);
            };
            // Clipboard access needs an STA thread, which thread-pool workers are not.
            Action<string> copy = why =>
            {
                // The clipboard is used back on the asking thread, not the worker's.
                Action put = () =>
                {
                    try
                    {
                        // The entry is re-indented and given the list comma so it pastes like an
                        // EntryFor entry.
                        System.Windows.Clipboard.SetText(JObject.Parse(entryJson).ToString(Newtonsoft.Json.Formatting.Indented) + ",");
                        done?.Invoke(PublishOutcome.Copied,
                            why + " The entry is on the clipboard: paste it into the picks feed's strategies list.");
                    }
                    catch (Exception ex) { done?.Invoke(PublishOutcome.Failed, "Could not publish or copy it: " + ex.Message); }
                };
                if (here != null) here.Post(_ => put(), null);
                else put();
            };
            var at = PublishAddress?.Invoke();
            // A missing or relative address, or no poster, goes straight to the clipboard without
            // any network call.
            if (string.IsNullOrWhiteSpace(at) || !Uri.TryCreate(at.Trim(), UriKind.Absolute, out var uri) || Poster == null)
            { copy("There is no place to publish picks to yet."); return; }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                bool taken;
                try { taken = Poster(uri, entryJson); }
                catch (Exception ex) { TILogger.Error("Publishing a pick: " + ex.Message, ex); taken = false; }
                // An exception from the poster counts the same as a refusal, so the user always
                // gets the entry on the clipboard.
                if (!taken) { copy("The server did not take it."); return; }
                // If a read is already on its way this call does nothing, and the new pick shows
                // on the next tick.
                Refresh();   // read the picks again now rather than on the timer
                report(PublishOutcome.Published, "Published. It is on every Strategies page within minutes.");
            });
        }

        /// <summary>How a publish ended.</summary>
        public enum PublishOutcome { Published, Copied, Failed }

        // ---- Storage: the cache and the record of what has been announced, in the data folder ---------

        private static string PathOf(string name)
        {
            var folder = DataFolder?.Invoke();
            return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, name);
        }
        private static string ReadFile(string name)
        {
            try { var p = PathOf(name); return p != null && File.Exists(p) ? File.ReadAllText(p) : null; }
            catch (Exception) { return null; }
        }
        private static void WriteFile(string name, string text)
        {
            // Best-effort on purpose: these are files a later run reads.
            try
            {
                var p = PathOf(name);
                if (p == null || text == null) return;
                // Writing a temporary file first means a crash mid-write leaves the old file
                // whole.
                File.WriteAllText(p + ".tmp", text);
                // Between the delete and the move there is briefly no file; a read then sees none.
                if (File.Exists(p)) File.Delete(p);  // Move onto an existing file would throw
                File.Move(p + ".tmp", p);
            }
            catch (Exception) { }
        }

        /// <summary>The file that records which picks have already been announced.</summary>
        public const string ToldFileName = "STRATEGY_PICKS_TOLD.XML";
        /// <summary>The ids of the picks already announced. firstRead is true when there is no readable
        /// record yet.</summary>
        public static HashSet<string> ReadTold(out bool firstRead)
        {
            var told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            firstRead = true;
            var text = ReadFile(ToldFileName);
            // A missing file and an empty data folder both end here with firstRead still true.
            if (text == null) return told;                        // no file is a first run, not an error to log
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml(text);
                // Only the PICK elements count; anything else in the document is ignored.
                foreach (XmlElement e in doc.DocumentElement.SelectNodes("PICK").OfType<XmlElement>())
                    if (!string.IsNullOrEmpty(e.GetAttribute("ID"))) told.Add(e.GetAttribute("ID"));
                // Only set after the whole document loaded, so a parse error leaves firstRead
                // true.
                firstRead = false;
            }
            catch (Exception) { }                                 // unreadable also counts as a first run
            return told;
        }
        private static void WriteTold(HashSet<string> told)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement("STRATEGY_PICKS_TOLD");
            doc.AppendChild(root);
            // Sorted so the same set always writes the same file.
            foreach (var id in told.OrderBy(i => i, StringComparer.OrdinalIgnoreCase))
            {
                var e = doc.CreateElement("PICK");
                e.SetAttribute("ID", id);
                root.AppendChild(e);
            }
            WriteFile(ToldFileName, doc.OuterXml);
        }
    }
}
