using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.SymbolLinkingV2
{
    // A linkable window and the symbol link it speaks: the form itself, its title, its channel
    // and the channel's colour, its icon source, and the one call that moves it to a channel.
    public sealed class LinkedWindow
    {
        private readonly ISymbolLinkingChannel _link;

        internal LinkedWindow(Form window, ISymbolLinkingChannel link, string title, string channel,
                              Color? channelColor, WindowIconCache iconSource)
        {
            Window = window;
            _link = link;
            Title = title;
            Channel = channel;
            ChannelColor = channelColor;
            IconSource = iconSource;
        }

        public Form Window { get; }
        public string Title { get; }
        public string Channel { get; }
        public Color? ChannelColor { get; }

        // The window's icon cache, when it saves layout.
        public WindowIconCache IconSource { get; }

        public void SetChannel(string channel) => _link.SetLinkChannel(channel);
    }

    public static class SymbolLinkingGroupsModel
    {
        // A persisted channel named "1" is listed under this name.
        public const string LegacyDefaultName = "Default";

        // The windows to look through: the dock host's children when given, else every open form.
        public static List<Form> WindowsToLookThrough(IEnumerable<Form> dockChildForms, IEnumerable<Form> openForms)
        {
            // A given dock list is used as is, including disposed forms; Rows skips those later.
            if (dockChildForms != null)
                return dockChildForms.Where(f => f != null).ToList();
            return (openForms ?? Enumerable.Empty<Form>()).Where(f => f != null && !f.IsDisposed).ToList();
        }

        public static List<string> ChannelNames(IDictionary<string, Color> channels)
        {
            return channels != null ? channels.Keys.ToList() : new List<string>();
        }

        // The windows that can link and have linking enabled, limited to one channel when a
        // filter is given. A known channel other than the default carries its colour.
        public static List<LinkedWindow> Rows(IEnumerable<Form> forms,
                                              IDictionary<string, Color> channels,
                                              string channelFilter = null)
        {
            var rows = new List<LinkedWindow>();
            foreach (var form in forms ?? Enumerable.Empty<Form>())
            {
                if (form == null || form.IsDisposed)
                    continue;
                if (!(form is ISymbolLinkingChannel link))
                    continue;
                // Windows that don't implement IAcceptSymbolLinking are listed as always enabled.
                if (form is IAcceptSymbolLinking accepts && !accepts.LinkEnabled)
                    continue;
                var channel = link.GetLinkChannel();
                // The rename happens before filtering, so a filter of "Default" matches windows on
                // "1".
                if (channel == "1")
                    channel = LegacyDefaultName;
                if (!string.IsNullOrEmpty(channelFilter) && channel != channelFilter)
                    continue;
                Color? color = null;
                // The default channel gets no colour even when the dictionary has an entry for it;
                // a null channel gets none either.
                if (channel != LegacyDefaultName && channels != null && channel != null
                    && channels.TryGetValue(channel, out var known))
                    color = known;
                rows.Add(new LinkedWindow(form, link, form.Text, channel, color,
                    form is ISaveLayout icons ? icons.WindowIconCache : null));
            }
            return rows;
        }

        // Assigns a channel to the chosen windows and returns how many took it. An empty
        // channel or no selection is a no-op.
        public static int SetChannel(IEnumerable<LinkedWindow> chosen, string channel)
        {
            if (string.IsNullOrEmpty(channel) || chosen == null)
                return 0;
            var count = 0;
            // Every window is counted, whatever the channel call does; a null item in the list
            // throws.
            foreach (var window in chosen)
            {
                window.SetChannel(channel);
                count++;
            }
            return count;
        }

        // While a filter is on, it moves to the channel just set; with no filter, none is applied.
        public static string FilterAfterSetting(string currentFilter, string channel)
        {
            // Keeps the list showing the moved windows when a filter was on.
            return string.IsNullOrEmpty(currentFilter) ? null : channel;
        }
    }
}
