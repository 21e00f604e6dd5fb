using System.Collections.Generic;
using System.Drawing;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>One row of the link channel list - the channel, what it does, its color and whether it is in use.</summary>
    public sealed class LinkChannelChoice {
        public LinkChannelChoice(string channel, string detail, Color color, bool isCurrent) {
            Channel = channel;
            Detail = detail;
            Color = color;
            IsCurrent = isCurrent;
        }

        /// <summary>The channel's name.</summary>
        public string Channel { get; }

        /// <summary>The line under the name, saying where a clicked symbol goes.</summary>
        public string Detail { get; }

        /// <summary>The channel's own color.</summary>
        public Color Color { get; }

        /// <summary>True for the channel the window is on.</summary>
        public bool IsCurrent { get; }
    }

    /// <summary>
    /// What the link channel list offers and what the window's link status says, with the window
    /// taken out so it can be tested on its own.
    /// </summary>
    public static class LinkChannelMenu {
        private static readonly Color DefaultColor = Color.FromArgb(0, 0, 255);

        /// <summary>The channel to show as current - an empty channel or Mixed counts as the default one.</summary>
        public static string Settle(string channel) {
            // Null, empty and "MIXED" all count as the default channel, so the menu and the status
            // text agree on which row is current.
            if (string.IsNullOrEmpty(channel) || channel == "MIXED") return SymbolLinkChannels.DefaultLinkChannel;
            return channel;
        }

        /// <summary>Where a symbol clicked in this window goes, in words.</summary>
        public static string Describe(string channel, bool docked, string dockTitle) {
            channel = Settle(channel);
            if (channel == SymbolLinkChannels.DefaultLinkChannel)
                return "A symbol clicked in this window goes to every window that takes links, whatever its channel.";
            if (channel == SymbolLinkChannels.DockWindowChannel) {
                if (!docked)
                    return "This window is not in a dock, so a symbol clicked in it goes nowhere. Choose another channel.";
                return "A symbol clicked in this window goes to the other windows in "
                    + (string.IsNullOrEmpty(dockTitle) ? "this dock" : dockTitle) + " only.";
            }
            return "A symbol clicked in this window goes to the windows on the " + channel
                + " channel, and to any window set to " + SymbolLinkChannels.DefaultLinkChannel + ".";
        }

        /// <summary>
        /// The rows, in the order they are shown: the default channel first, then the others. The
        /// dock channel is left out of an undocked window unless it is the one in use, and a
        /// current channel that isn't in the list is added at the end, in gray.
        /// </summary>
        public static IReadOnlyList<LinkChannelChoice> Build(string current, bool docked, IEnumerable<KeyValuePair<string, Color>> channels) {
            current = Settle(current);
            List<LinkChannelChoice> rows = new List<LinkChannelChoice>();
            Color defaultColor = DefaultColor;
            if (channels != null) {
                foreach (KeyValuePair<string, Color> channel in channels) {
                    // The first pass only finds the default channel's color; if the list doesn't
                    // have it, the fixed blue is used.
                    if (channel.Key == SymbolLinkChannels.DefaultLinkChannel) defaultColor = channel.Value;
                }
            }
            // The default channel is always the first row, whatever order the channels come in.
            rows.Add(Row(SymbolLinkChannels.DefaultLinkChannel, defaultColor, current));
            bool listed = current == SymbolLinkChannels.DefaultLinkChannel;
            if (channels != null) {
                foreach (KeyValuePair<string, Color> channel in channels) {
                    // Skipped here because it is already the first row, so it never appears twice.
                    if (channel.Key == SymbolLinkChannels.DefaultLinkChannel) continue;
                    // The dock channel stays visible for an undocked window only when it is
                    // current, so the user can still see it and move off it.
                    if (channel.Key == SymbolLinkChannels.DockWindowChannel && !docked && current != channel.Key) continue;
                    rows.Add(Row(channel.Key, channel.Value, current));
                    if (channel.Key == current) listed = true;
                }
            }
            // A current channel missing from the list still gets a row, in gray, so there is
            // always a checked row.
            if (!listed) rows.Add(Row(current, Color.Gray, current));
            return rows;
        }

        private static LinkChannelChoice Row(string channel, Color color, string current) {
            string detail;
            if (channel == SymbolLinkChannels.DefaultLinkChannel)
                detail = "Every window that takes links";
            else if (channel == SymbolLinkChannels.DockWindowChannel)
                detail = "Only the windows in the same dock";
            else
                detail = "Windows on this channel, and windows set to " + SymbolLinkChannels.DefaultLinkChannel;
            return new LinkChannelChoice(channel, detail, color, channel == current);
        }
    }
}
