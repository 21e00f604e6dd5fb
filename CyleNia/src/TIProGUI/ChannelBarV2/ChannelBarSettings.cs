/*
 * Holds the channel bar's display options and reads and writes them under a CHANNEL_BAR_V2 child
 * node of an XML description. Load starts from the constructor defaults and replaces each value
 * only when the stored text parses and passes its range check, so a missing or damaged node still
 * yields usable settings. Save leaves out RailWidth when it is zero and Hidden when it is empty,
 * and Load treats those absences as the defaults, so a round trip gives back the same values.
 * ChannelSection is a separate container pairing a heading with a fixed list of ChannelItem
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    public sealed class ChannelBarSettings
    {
        /// <summary>
        /// Bounds enforced by ClampTileWidth when the value is loaded; the setter itself does not
        /// clamp.
        /// </summary>
        public const double MinTileWidth = 40.0;
        public const double MaxTileWidth = 256.0;
        public const double DefaultTileWidth = 128.0;

        public ChannelPanelState Panel { get; set; }
        public ChannelView View { get; set; }
        public double RailWidth { get; set; }
        public ChannelArrangement Arrangement { get; set; }
        public ChannelOpenMode OpenMode { get; set; }
        public bool ShowNames { get; set; }
        public double TileWidth { get; set; }
        public List<string> Hidden { get; private set; }

        public ChannelBarSettings()
        {
            Panel = ChannelPanelState.Full;
            View = ChannelView.Rail;
            // Zero means no stored rail width; Save writes RAIL_WIDTH only for a positive value.
            RailWidth = 0.0;
            Arrangement = ChannelArrangement.Strip;
            OpenMode = ChannelOpenMode.Add;
            ShowNames = false;
            TileWidth = DefaultTileWidth;
            Hidden = new List<string>();
        }

        /// <summary>
        /// Hidden is filled with AddRange into the copy's own new list, so changing the copy's
        /// hidden ids leaves this instance unchanged.
        /// </summary>
        public ChannelBarSettings Copy()
        {
            ChannelBarSettings copy = new ChannelBarSettings
            {
                Panel = Panel,
                View = View,
                RailWidth = RailWidth,
                Arrangement = Arrangement,
                OpenMode = OpenMode,
                ShowNames = ShowNames,
                TileWidth = TileWidth,
            };
            copy.Hidden.AddRange(Hidden);
            return copy;
        }

        /// <summary>
        /// Non-finite input falls back to 128; finite input is forced into 40..256, so 20 becomes
        /// 40, 300 becomes 256 and 100 stays 100.
        /// </summary>
        public static double ClampTileWidth(double width)
        {
            if (double.IsNaN(width) || double.IsInfinity(width))
            {
                return DefaultTileWidth;
            }
            return Math.Max(MinTileWidth, Math.Min(MaxTileWidth, width));
        }

        public void Save(XmlNode description)
        {
            XmlNode node = XmlHelper.NewNode(description, "CHANNEL_BAR_V2");
            XmlHelper.SetProperty(node, "PANEL", Panel.ToString());
            XmlHelper.SetProperty(node, "VIEW", View.ToString());
            if (RailWidth > 0)
            {
                XmlHelper.SetProperty(node, "RAIL_WIDTH", RailWidth);
            }
            XmlHelper.SetProperty(node, "ARRANGEMENT", Arrangement.ToString());
            XmlHelper.SetProperty(node, "OPEN_MODE", OpenMode.ToString());
            XmlHelper.SetProperty(node, "SHOW_NAMES", ShowNames);
            XmlHelper.SetProperty(node, "TILE_WIDTH", TileWidth);
            if (Hidden.Count > 0)
            {
                // Ids are joined with '|' because Load splits on that character.
                XmlHelper.SetProperty(node, "HIDDEN", string.Join("|", Hidden));
            }
        }

        public static ChannelBarSettings Load(XmlNode description)
        {
            ChannelBarSettings settings = new ChannelBarSettings();
            XmlNode node = description == null ? null : XmlHelper.Node(description, "CHANNEL_BAR_V2");
            if (node == null)
            {
                return settings;
            }
            ChannelPanelState panel;
            if (Enum.TryParse(XmlHelper.Property(node, "PANEL", "Full"), out panel))
            {
                settings.Panel = panel;
            }
            ChannelView view;
            // A missing or unparsable VIEW, or a number outside the enum, gives a view derived
            // from the already loaded Panel through ChannelBarLook.FromPanel, which is why Panel
            // is read first.
            settings.View = Enum.TryParse(XmlHelper.Property(node, "VIEW", ""), out view) && Enum.IsDefined(typeof(ChannelView), view)
                ? view : ChannelBarLook.FromPanel(settings.Panel);
            double rail = XmlHelper.Property(node, "RAIL_WIDTH", 0.0);
            // Widths outside 112..480 are treated as not set; accepted values are rounded, so
            // 200.6 becomes 201 and 100 becomes 0.
            settings.RailWidth = rail >= 112.0 && rail <= 480.0 ? Math.Round(rail) : 0.0;
            ChannelArrangement arrangement;
            if (Enum.TryParse(XmlHelper.Property(node, "ARRANGEMENT", "Strip"), out arrangement))
            {
                settings.Arrangement = arrangement;
            }
            ChannelOpenMode openMode;
            if (Enum.TryParse(XmlHelper.Property(node, "OPEN_MODE", "Add"), out openMode))
            {
                settings.OpenMode = openMode;
            }
            settings.ShowNames = XmlHelper.Property(node, "SHOW_NAMES", false);
            settings.TileWidth = ClampTileWidth(XmlHelper.Property(node, "TILE_WIDTH", DefaultTileWidth));
            string hidden = XmlHelper.Property(node, "HIDDEN", "");
            if (hidden != "")
            {
                foreach (string id in hidden.Split('|'))
                {
                    // Empty pieces from doubled or trailing separators, such as "a||b|", are
                    // dropped.
                    if (id != "")
                    {
                        settings.Hidden.Add(id);
                    }
                }
            }
            return settings;
        }
    }

    public sealed class ChannelSection
    {
        public string Heading { get; private set; }
        public IList<ChannelItem> Items { get; private set; }

        public ChannelSection(string heading, IEnumerable<ChannelItem> items)
        {
            Heading = heading ?? "";
            Items = new List<ChannelItem>(items);
        }
    }
}
