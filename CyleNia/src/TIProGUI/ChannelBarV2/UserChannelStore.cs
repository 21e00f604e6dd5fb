using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// A channel the user made: a cloud link or a web address, with a title, a tagline, a
    /// picture or a glyph, and a hue.
    /// </summary>
    public sealed class UserChannel
    {
        public string Id { get; set; } = "own-" + Guid.NewGuid().ToString("N");
        public string Title { get; set; } = "";
        public string Cloud { get; set; } = "";
        public string Url { get; set; } = "";
        public string Tagline { get; set; } = "";
        /// <summary>The file name of its picture in the store's folder, or "" for none.</summary>
        public string ImageFile { get; set; } = "";
        /// <summary>0 to 359, or -1 for the default color.</summary>
        public int Hue { get; set; } = -1;
        public string Glyph { get; set; } = "";

        /// <summary>Whether it has something to open.</summary>
        public bool CanOpen
        {
            get { return !string.IsNullOrWhiteSpace(Cloud) || ChannelLauncher.IsWebAddress(Url); }
        }

        public UserChannel Copy()
        {
            return (UserChannel)MemberwiseClone();
        }

        /// <summary>The tile the bar shows for it.</summary>
        public ChannelItem ToItem(string imagePath)
        {
            ChannelCommand command = !string.IsNullOrWhiteSpace(Cloud)
                ? ChannelCommand.Cloud(CodeOf(Cloud), "", Title)
                : ChannelCommand.Link(Url);
            return new ChannelItem
            {
                Id = Id,
                Title = Title,
                Tip = Tagline,
                Command = command,
                ImageUrl = string.IsNullOrEmpty(imagePath) ? "" : new Uri(imagePath).AbsoluteUri,
                IconName = Glyph,
                Hue = Hue < 0 ? (int?)null : Hue,
                IsOwn = true
            };
        }

        // A cloud link is kept as the user typed it; the code is what follows "code=".
        private static string CodeOf(string cloud)
        {
            string text = cloud.Trim();
            int at = text.IndexOf("code=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return text;
            string code = text.Substring(at + 5);
            int end = code.IndexOf('&');
            return end < 0 ? code : code.Substring(0, end);
        }
    }

    /// <summary>
    /// The user's own channels, kept in USER_CHANNELS_V2.XML in the data folder, with their
    /// pictures in a folder beside it. Without a folder they live only in memory.
    /// </summary>
    public sealed class UserChannelStore
    {
        public const string FileName = "USER_CHANNELS_V2.XML";
        public const string PictureFolder = "UserChannelPictures";

        private readonly string _folder;
        private readonly List<UserChannel> _channels = new List<UserChannel>();
        private bool _imported;

        public UserChannelStore(string folder)
        {
            _folder = folder;
            Read();
        }

        /// <summary>Raised after the channels changed.</summary>
        public event EventHandler Changed;

        public IList<UserChannel> Channels { get { return _channels.Select(c => c.Copy()).ToList(); } }

        /// <summary>Whether the classic bar's channels were brought over already.</summary>
        public bool ImportedServerChannels { get { return _imported; } }

        public UserChannel Find(string id)
        {
            UserChannel found = _channels.FirstOrDefault(c => c.Id == id);
            return found == null ? null : found.Copy();
        }

        public void Add(UserChannel channel)
        {
            if (channel == null) return;
            _channels.RemoveAll(c => c.Id == channel.Id);
            _channels.Add(channel.Copy());
            Saved();
        }

        public void Update(UserChannel channel)
        {
            if (channel == null) return;
            int at = _channels.FindIndex(c => c.Id == channel.Id);
            if (at < 0) _channels.Add(channel.Copy());
            else _channels[at] = channel.Copy();
            Saved();
        }

        public void Remove(string id)
        {
            if (_channels.RemoveAll(c => c.Id == id) > 0)
                Saved();
        }

        /// <summary>Moves a channel by places along the list, stopping at its ends.</summary>
        public void Move(string id, int by)
        {
            int from = _channels.FindIndex(c => c.Id == id);
            if (from < 0) return;
            int to = Math.Max(0, Math.Min(_channels.Count - 1, from + by));
            if (to == from) return;
            UserChannel moving = _channels[from];
            _channels.RemoveAt(from);
            _channels.Insert(to, moving);
            Saved();
        }

        /// <summary>Brings the classic bar's channels over; only the first call does anything.</summary>
        public void ImportOnce(IEnumerable<UserChannel> channels)
        {
            if (_imported) return;
            _imported = true;
            if (channels != null)
                _channels.AddRange(channels.Where(c => c != null).Select(c => c.Copy()));
            Saved();
        }

        /// <summary>The full path of a channel's picture, or null when it has none.</summary>
        public string ImagePathOf(UserChannel channel)
        {
            if (channel == null || string.IsNullOrEmpty(channel.ImageFile) || _folder == null) return null;
            string path = Path.Combine(_folder, PictureFolder, channel.ImageFile);
            return File.Exists(path) ? path : null;
        }

        /// <summary>Copies a picture file into the store; its name there, or "" when it could not be copied.</summary>
        public string KeepPicture(string path)
        {
            if (string.IsNullOrEmpty(path) || _folder == null || !File.Exists(path)) return "";
            try
            {
                string name = Guid.NewGuid().ToString("N") + Path.GetExtension(path);
                Directory.CreateDirectory(Path.Combine(_folder, PictureFolder));
                File.Copy(path, Path.Combine(_folder, PictureFolder, name));
                return name;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>Keeps a picture in the store as a PNG file; its name there, or "".</summary>
        public string KeepPicture(System.Drawing.Image picture)
        {
            if (picture == null || _folder == null) return "";
            try
            {
                string name = Guid.NewGuid().ToString("N") + ".png";
                Directory.CreateDirectory(Path.Combine(_folder, PictureFolder));
                picture.Save(Path.Combine(_folder, PictureFolder, name), System.Drawing.Imaging.ImageFormat.Png);
                return name;
            }
            catch (Exception)
            {
                return "";
            }
        }

        private void Saved()
        {
            Write();
            EventHandler changed = Changed;
            if (changed != null) changed(this, EventArgs.Empty);
        }

        private string FilePath { get { return _folder == null ? null : Path.Combine(_folder, FileName); } }

        private void Read()
        {
            string file = FilePath;
            if (file == null || !File.Exists(file)) return;
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(file);
                XmlElement root = document.DocumentElement;
                if (root == null) return;
                _imported = root.GetAttribute("IMPORTED") == "1";
                foreach (XmlElement node in root.GetElementsByTagName("CHANNEL"))
                {
                    int hue;
                    _channels.Add(new UserChannel
                    {
                        Id = string.IsNullOrEmpty(node.GetAttribute("ID")) ? "own-" + Guid.NewGuid().ToString("N") : node.GetAttribute("ID"),
                        Title = node.GetAttribute("TITLE"),
                        Cloud = node.GetAttribute("CLOUD"),
                        Url = node.GetAttribute("URL"),
                        Tagline = node.GetAttribute("TAGLINE"),
                        ImageFile = node.GetAttribute("IMAGE"),
                        Hue = int.TryParse(node.GetAttribute("HUE"), NumberStyles.Integer, CultureInfo.InvariantCulture, out hue) ? hue : -1,
                        Glyph = node.GetAttribute("GLYPH")
                    });
                }
            }
            catch (Exception)
            {
                // An unreadable file leaves the store empty rather than stopping the bar.
            }
        }

        private void Write()
        {
            string file = FilePath;
            if (file == null) return;
            try
            {
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement("USER_CHANNELS");
                root.SetAttribute("IMPORTED", _imported ? "1" : "0");
                document.AppendChild(root);
                foreach (UserChannel channel in _channels)
                {
                    XmlElement node = document.CreateElement("CHANNEL");
                    node.SetAttribute("ID", channel.Id);
                    node.SetAttribute("TITLE", channel.Title ?? "");
                    node.SetAttribute("CLOUD", channel.Cloud ?? "");
                    node.SetAttribute("URL", channel.Url ?? "");
                    node.SetAttribute("TAGLINE", channel.Tagline ?? "");
                    node.SetAttribute("IMAGE", channel.ImageFile ?? "");
                    node.SetAttribute("HUE", channel.Hue.ToString(CultureInfo.InvariantCulture));
                    node.SetAttribute("GLYPH", channel.Glyph ?? "");
                    root.AppendChild(node);
                }
                Directory.CreateDirectory(_folder);
                document.Save(file);
            }
            catch (Exception)
            {
            }
        }
    }
}
