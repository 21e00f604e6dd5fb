using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// Opens channels: a link goes to the browser, a cloud channel is fetched from the server
    /// and its windows are restored, into the given dock when there is one. It remembers which
    /// windows each channel opened, so it can say which channels are open, replace the last
    /// channel's windows, and put back what a replace closed.
    /// </summary>
    public sealed class ChannelLauncher
    {
        private readonly IChannelEnvironment _environment;

        // The windows each channel opened, by channel id, in the order the channels opened.
        private readonly List<KeyValuePair<string, List<Form>>> _opened = new List<KeyValuePair<string, List<Form>>>();

        // What the last replace closed, to put back on Undo.
        private Undoable _undo;

        private sealed class Undoable
        {
            public XmlDocument Closed;
            public string ReplacedBy;
            public MainDockForm Dock;
            public bool IntoDockChannel;
        }

        public ChannelLauncher(IChannelEnvironment environment)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            _environment = environment;
        }

        /// <summary>Raised when the set of open channels may have changed.</summary>
        public event Action OpenChanged;

        /// <summary>Raised after a channel's windows opened, with those windows.</summary>
        public event Action<IList<Form>> ChannelOpened;

        /// <summary>Raised when CanUndo may have changed.</summary>
        public event Action UndoChanged;

        /// <summary>Raised whenever any channel is picked, in any bar.</summary>
        public static event Action ChannelPicked;

        /// <summary>Where timing lines of a channel restore go; null writes none.</summary>
        public static Action<string> TimingSink { get; set; }

        /// <summary>The ids of the channels that still have a window open.</summary>
        public IList<string> OpenChannelIds
        {
            get
            {
                Prune();
                return _opened.Select(p => p.Key).Distinct().ToList();
            }
        }

        public bool CanUndo { get { return _undo != null; } }

        /// <summary>Whether a text is an absolute http or https address.</summary>
        public static bool IsWebAddress(string text)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(text)
                && Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>The timing line of one channel restore.</summary>
        public static string RestoreLine(long cleanupMs, long restoreMs, long totalMs, string note)
        {
            return "Channel restore: cleanup " + cleanupMs + " ms, restore " + (restoreMs - cleanupMs) + " ms, total "
                + totalMs + " ms" + (string.IsNullOrEmpty(note) ? "" : "; " + note);
        }

        /// <summary>The note on the channel bar a restore had to add again.</summary>
        public static string NewBarNote(long createMs, long addMs, long firstListMs, long restMs)
        {
            return "a new channel bar: created in " + createMs + " ms, added in " + addMs + " ms, first list "
                + (firstListMs < 0 ? "not yet" : firstListMs + " ms") + ", then " + restMs + " ms";
        }

        /// <summary>
        /// Opens a channel. With Replace, the windows of the channels opened before are closed
        /// first (and can be put back with Undo); with Add they stay.
        /// </summary>
        public void Launch(ChannelCommand command, ChannelOpenMode mode, MainDockForm dock, string channelId, bool intoDockChannel)
        {
            if (command == null) return;
            Action picked = ChannelPicked;
            if (picked != null) picked();
            if (!string.IsNullOrEmpty(command.UseCase))
                _environment.RecordUseCase(command.UseCase);
            switch (command.Kind)
            {
                case ChannelCommandKind.Link:
                    _environment.OpenBrowser(command.Url);
                    break;
                case ChannelCommandKind.Cloud:
                case ChannelCommandKind.Code:
                    if (string.IsNullOrWhiteSpace(command.Code))
                    {
                        _environment.Tell("Unable to load this item. (Not found.)");
                        return;
                    }
                    if (!_environment.AllowCloud(command.Code)) return;
                    string id = string.IsNullOrEmpty(channelId) ? command.Code : channelId;
                    _environment.SendCloudRequest(ChannelCommand.CodeFor(command.Code),
                        body => Answered(body, mode, dock, id, intoDockChannel));
                    break;
            }
        }

        private void Answered(byte[] body, ChannelOpenMode mode, MainDockForm dock, string id, bool intoDockChannel)
        {
            XmlDocument layout = LayoutOf(body);
            if (layout == null || layout.DocumentElement == null)
            {
                _environment.Tell("Unable to load this item. (Not found.)");
                return;
            }
            if (mode == ChannelOpenMode.Replace)
                CloseOpened(id, dock, intoDockChannel);
            HashSet<Form> before = new HashSet<Form>(_environment.OpenForms());
            _environment.SetCloudLoadFlags(true);
            try
            {
                _environment.RestoreLayout(layout.DocumentElement, dock != null, dock, intoDockChannel);
            }
            finally
            {
                _environment.SetCloudLoadFlags(false);
            }
            List<Form> opened = _environment.OpenForms().Where(f => !before.Contains(f)).ToList();
            _opened.Add(new KeyValuePair<string, List<Form>>(id, opened));
            Raise(OpenChanged);
            Action<IList<Form>> channelOpened = ChannelOpened;
            if (channelOpened != null) channelOpened(opened);
        }

        /// <summary>The layout inside a cloud answer, or null when the answer holds none.</summary>
        internal static XmlDocument LayoutOf(byte[] body)
        {
            if (body == null) return null;
            try
            {
                XmlNode node = XmlHelper.Node(XmlHelper.Node(XmlHelper.Get(body), 0), "LAYOUT");
                string text = XmlHelper.Text(node, "");
                if (text == "") return null;
                return XmlHelper.Get(Encoding.UTF8.GetBytes(text));
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Closes the windows of the channels opened before, keeping their layout for Undo.
        private void CloseOpened(string replacedBy, MainDockForm dock, bool intoDockChannel)
        {
            Prune();
            List<Form> closing = _opened.SelectMany(p => p.Value).Distinct().ToList();
            if (closing.Count == 0) return;
            IChannelUndoEnvironment undo = _environment as IChannelUndoEnvironment;
            XmlDocument saved = null;
            if (undo != null)
            {
                try { saved = undo.SaveForms(closing); }
                catch (Exception) { saved = null; }
            }
            foreach (Form form in closing)
                _environment.CloseForm(form);
            _opened.Clear();
            _undo = saved == null ? null : new Undoable { Closed = saved, ReplacedBy = replacedBy, Dock = dock, IntoDockChannel = intoDockChannel };
            Raise(UndoChanged);
            Raise(OpenChanged);
        }

        /// <summary>
        /// Closes the windows of the channel that replaced the others and puts the replaced
        /// windows back.
        /// </summary>
        public void Undo()
        {
            Undoable undo = _undo;
            if (undo == null) return;
            _undo = null;
            Prune();
            foreach (KeyValuePair<string, List<Form>> channel in _opened.Where(p => p.Key == undo.ReplacedBy).ToList())
            {
                foreach (Form form in channel.Value)
                    _environment.CloseForm(form);
                _opened.Remove(channel);
            }
            HashSet<Form> before = new HashSet<Form>(_environment.OpenForms());
            MainDockForm dock = undo.Dock != null && !undo.Dock.IsDisposed ? undo.Dock : null;
            _environment.RestoreLayout(undo.Closed.DocumentElement, dock != null, dock, undo.IntoDockChannel);
            List<Form> back = _environment.OpenForms().Where(f => !before.Contains(f)).ToList();
            if (back.Count > 0)
                _opened.Add(new KeyValuePair<string, List<Form>>("", back));
            Raise(UndoChanged);
            Raise(OpenChanged);
        }

        /// <summary>Takes over what another launcher opened, as when a bar hands over to another.</summary>
        public void Adopt(ChannelLauncher from)
        {
            if (from == null || ReferenceEquals(from, this)) return;
            _opened.AddRange(from._opened);
            from._opened.Clear();
            if (from._undo != null)
            {
                _undo = from._undo;
                from._undo = null;
                Raise(UndoChanged);
            }
            Raise(OpenChanged);
        }

        // Forgets windows that have closed, and channels with no window left.
        private void Prune()
        {
            for (int i = _opened.Count - 1; i >= 0; i--)
            {
                _opened[i].Value.RemoveAll(f => f == null || f.IsDisposed);
                if (_opened[i].Value.Count == 0)
                    _opened.RemoveAt(i);
            }
        }

        private static void Raise(Action handler)
        {
            if (handler != null) handler();
        }
    }
}
