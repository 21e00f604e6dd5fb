/*
 * Reads and writes one user's MessagePrefs as XML: a MESSAGE_PREFS root with a SOURCE element per
 * source, carrying ON, PROMO_STOPPED and OPTION children, and a SENT element per promotion and
 * day. Write and Read use the same names and an invariant yyyy-MM-dd date, so a written file reads
 * back to the same settings. With no directory given, Read returns the defaults and Write does
 * nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>
    /// The file the message prefs are kept in, one per user: MessagePrefs_&lt;user&gt;.xml in the
    /// data folder. A missing or unreadable file reads as the defaults.
    /// </summary>
    public sealed class MessagePrefsFile
    {
        private readonly string _directory;

        private MessagePrefsFile(string directory) { _directory = directory ?? ""; }

        public static MessagePrefsFile InDataFolder(string dataDirectory)
        {
            return new MessagePrefsFile(dataDirectory);
        }

        public string PathFor(string user)
        {
            // Characters not allowed in file names are dropped, not replaced: "ann/lee" becomes
            // MessagePrefs_annlee.xml, and a null user gives MessagePrefs_.xml.
            string safe = string.Concat((user ?? "").Split(Path.GetInvalidFileNameChars()));
            return Path.Combine(_directory, "MessagePrefs_" + safe + ".xml");
        }

        public MessagePrefs Read(string user)
        {
            var prefs = new MessagePrefs();
            string path = PathFor(user);
            if (_directory.Length == 0 || !File.Exists(path)) return prefs;
            try
            {
                var doc = new XmlDocument();
                doc.Load(path);
                foreach (XmlElement source in doc.DocumentElement.SelectNodes("SOURCE"))
                {
                    SourcePrefs p = prefs.For(source.GetAttribute("ID"));
                    // A missing ON attribute reads as on, and a missing PROMO_STOPPED as not
                    // stopped.
                    p.On = source.GetAttribute("ON") != "0";
                    p.PromoStopped = source.GetAttribute("PROMO_STOPPED") == "1";
                    // A repeated option name keeps the last value.
                    foreach (XmlElement option in source.SelectNodes("OPTION"))
                        p.Options[option.GetAttribute("NAME")] = option.GetAttribute("VALUE");
                }
                foreach (XmlElement sent in doc.DocumentElement.SelectNodes("SENT"))
                {
                    DateTime day;
                    int count;
                    // Rows with an unreadable day or count are skipped. A count is replayed
                    // through CountSent one at a time, which keeps only the last row's day for
                    // each promotion.
                    if (DateTime.TryParseExact(sent.GetAttribute("DAY"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                        && int.TryParse(sent.GetAttribute("COUNT"), NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                        for (int i = 0; i < count; i++) prefs.CountSent(sent.GetAttribute("PROMO"), day);
                }
            }
            catch (Exception)
            {
                // Any failure, such as malformed XML or a missing root element, throws away what
                // was read so far and gives the defaults.
                return new MessagePrefs();
            }
            return prefs;
        }

        public void Write(string user, MessagePrefs prefs)
        {
            if (_directory.Length == 0 || prefs == null) return;
            var doc = new XmlDocument();
            XmlElement root = doc.CreateElement("MESSAGE_PREFS");
            doc.AppendChild(root);
            foreach (var pair in prefs.Sources)
            {
                XmlElement source = doc.CreateElement("SOURCE");
                source.SetAttribute("ID", pair.Key);
                source.SetAttribute("ON", pair.Value.On ? "1" : "0");
                source.SetAttribute("PROMO_STOPPED", pair.Value.PromoStopped ? "1" : "0");
                foreach (var option in pair.Value.Options)
                {
                    XmlElement o = doc.CreateElement("OPTION");
                    o.SetAttribute("NAME", option.Key);
                    o.SetAttribute("VALUE", option.Value);
                    source.AppendChild(o);
                }
                root.AppendChild(source);
            }
            foreach (var promo in prefs.SentByDay)
                foreach (var day in promo.Value)
                {
                    XmlElement sent = doc.CreateElement("SENT");
                    sent.SetAttribute("PROMO", promo.Key);
                    sent.SetAttribute("DAY", day.Key.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    sent.SetAttribute("COUNT", day.Value.ToString(CultureInfo.InvariantCulture));
                    root.AppendChild(sent);
                }
            // The folder is created if it is missing, and Save replaces any earlier file. Errors
            // from either are not caught here and reach the caller.
            Directory.CreateDirectory(_directory);
            doc.Save(PathFor(user));
        }
    }
}
