using System;
using System.IO;
using System.Xml;

namespace CyleNia.TIProGUI.ModernConfig
{
    // Where each person's next Configure opens.
    //
    // A small file in their workspace folder. Whatever goes wrong reading
    // or writing it, the dialog still opens.
    public sealed class ConfigDialogPreference
    {
        public const string FileName = "CONFIG_DIALOG_V2.XML";
        public const string AlertsView = "ALERTS_VIEW";
        public const string FiltersView = "FILTERS_VIEW";

        private readonly string _path;

        public ConfigDialogPreference(string path)
        {
            _path = path;
        }

        public static ConfigDialogPreference ForUser()
        {
            string folder = null;
            // Any failure finding the workspace folder leaves the path null, and every read then
            // answers as if nothing was stored and every write does nothing.
            try { folder = LayoutManager.Instance()?.Directory; }
            catch { /* no folder, just nothing remembered */ }
            return new ConfigDialogPreference(string.IsNullOrEmpty(folder)
                ? null : Path.Combine(folder, FileName));
        }

        // null when there is nothing to go on yet, which opens as it always has.
        public ConfigEntryMethod? Load()
        {
            if (string.IsNullOrEmpty(_path)) return null;
            try
            {
                if (!File.Exists(_path)) return null;
                var doc = new XmlDocument();
                doc.Load(_path);
                var root = doc.DocumentElement;
                ConfigEntryMethod method;
                // TryParse also accepts numbers, so IsDefined is what keeps a stored "99" from
                // coming back as a method that does not exist.
                return Enum.TryParse(root?.GetAttribute("LAST_METHOD"), out method)
                       && Enum.IsDefined(typeof(ConfigEntryMethod), method)
                    ? (ConfigEntryMethod?)method : null;
            }
            catch { return null; }
        }

        public void Save(ConfigEntryMethod method)
        {
            Update(root => root.SetAttribute("LAST_METHOD", method.ToString()));
        }

        // Whether a list of configurations was left that way, under
        // attribute. False on anything unreadable, which is grids.
        public bool ListViewChosen(string attribute)
        {
            if (string.IsNullOrEmpty(_path)) return false;
            try
            {
                if (!File.Exists(_path)) return false;
                var doc = new XmlDocument();
                doc.Load(_path);
                return string.Equals(doc.DocumentElement?.GetAttribute(attribute), "List", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        // Whether attribute is recorded as 1.
        public bool IsDone(string attribute)
        {
            if (string.IsNullOrEmpty(_path)) return false;
            try
            {
                if (!File.Exists(_path)) return false;
                var doc = new XmlDocument();
                doc.Load(_path);
                return string.Equals(doc.DocumentElement?.GetAttribute(attribute), "1", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        public void MarkDone(string attribute)
        {
            Update(root => root.SetAttribute(attribute, "1"));
        }

        public void SaveListView(string attribute, bool list)
        {
            Update(root => root.SetAttribute(attribute, list ? "List" : "Cards"));
        }

        private void Update(Action<XmlElement> change)
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                var doc = new XmlDocument();
                // A file that will not load is started over empty, so one bad file loses the other
                // remembered attributes on the next save rather than blocking it.
                try { if (File.Exists(_path)) doc.Load(_path); }
                catch { doc = new XmlDocument(); }
                var root = doc.DocumentElement;
                // Every write goes through here, so a missing or empty file always gains a
                // CONFIG_DIALOG root before any attribute is set.
                if (root == null) { root = doc.CreateElement("CONFIG_DIALOG"); doc.AppendChild(root); }
                change(root);
                // Written then renamed so a crash while writing it cannot
                // leave an unreadable file behind.
                var temp = _path + ".tmp";
                doc.Save(temp);
                // File.Move will not overwrite, so the old file has to go first; a crash between
                // the two leaves only the .tmp file, which reads as nothing remembered.
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(temp, _path);
            }
            catch { /* not worth a message about */ }
        }

        // What to do when Configure is asked to open now.
        //
        // This opens however the last window was closed, because the
        // previous time is the best guess there is; and it opens the manual
        // dialog when nothing has been remembered yet.
        public static ConfigEntryMethod OpenWith(ConfigEntryMethod? remembered)
        {
            return remembered ?? ConfigEntryMethod.Manual;
        }

        // What to remember a window as having used at the moment it closed.
        //
        // Assistant when they took a setup from it, or when the assistant's
        // panel was what was up; otherwise manual.
        public static ConfigEntryMethod MethodUsed(bool assistantSetupTaken, bool assistantShowingAtClose)
        {
            // Either reason alone is enough; Manual is recorded only when neither holds.
            return assistantSetupTaken || assistantShowingAtClose
                ? ConfigEntryMethod.Assistant : ConfigEntryMethod.Manual;
        }
    }
}
