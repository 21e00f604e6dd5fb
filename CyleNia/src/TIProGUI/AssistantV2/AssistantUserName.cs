using System.IO;
using System.Xml;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// The trader's first name, remembered in a small file in the layout directory so the
    /// greeting still has one when the login token carries none.
    /// </summary>
    public sealed class AssistantUserName
    {
        public const string FileName = "ASSISTANT_USER_V2.XML";

        private readonly string _path;

        public AssistantUserName(string path) { _path = path; }

        /// <summary>The file in the current user's layout directory; none when that is unknown.</summary>
        public static AssistantUserName ForUser()
        {
            string directory = null;
            // Any failure to reach the layout directory leaves the path null, which makes Load and
            // Save do nothing.
            try { directory = LayoutManager.Instance()?.Directory; }
            catch { }
            return new AssistantUserName(string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, FileName));
        }

        /// <summary>The remembered name, or null when there is none or the file cannot be read.</summary>
        public string Load()
        {
            if (string.IsNullOrEmpty(_path)) return null;
            try
            {
                if (!File.Exists(_path)) return null;
                // A null resolver stops the XML load from fetching external resources.
                var doc = new XmlDocument { XmlResolver = null };
                doc.Load(_path);
                var name = doc.DocumentElement?.GetAttribute("FIRST_NAME");
                return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            }
            catch { return null; }
        }

        /// <summary>Writes the name to a temporary file first, then moves it into place.</summary>
        public void Save(string firstName)
        {
            if (string.IsNullOrEmpty(_path) || string.IsNullOrWhiteSpace(firstName)) return;
            try
            {
                var doc = new XmlDocument();
                var root = doc.CreateElement("ASSISTANT_USER");
                root.SetAttribute("FIRST_NAME", firstName.Trim());
                doc.AppendChild(root);
                var temp = _path + ".tmp";
                // The temporary file keeps a half-written save from replacing a good file. Between
                // the delete and the move, though, no file exists.
                doc.Save(temp);
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(temp, _path);
            }
            catch { }
        }

        /// <summary>
        /// The name the token carries, remembered for next time when it changed; the
        /// remembered one when the token carries none.
        /// </summary>
        public string NameFor(string token)
        {
            var fromToken = AssistantEndpoint.FirstNameFromToken(token);
            var stored = Load();
            if (fromToken == null) return stored;
            // Saving only on change avoids rewriting the file at every greeting. A failed load
            // makes stored null, which forces a save.
            if (fromToken != stored) Save(fromToken);
            return fromToken;
        }
    }
}
