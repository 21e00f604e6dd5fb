using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.SymbolLinkingV2
{
    /// <summary>
    /// The link channel groups window: the linking windows of a dock (or of the program), each
    /// with a check box, a channel filter, and a channel to move the ticked ones to. Where WPF
    /// can't show it, the classic SymbolLinkingChannelsForm does the same job.
    /// </summary>
    public sealed class SymbolLinkingGroupsWindow : Window
    {
        private readonly System.Windows.Forms.Form _host;
        private readonly ComboBox _filter = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        private readonly ComboBox _target = new ComboBox { MinWidth = 120, Margin = new Thickness(0, 0, 8, 0) };
        private readonly StackPanel _list = new StackPanel();
        private readonly List<LinkedWindowRow> _rows = new List<LinkedWindowRow>();
        private string _channelFilter;

        private SymbolLinkingGroupsWindow(System.Windows.Forms.Form host)
        {
            _host = host;
            Title = "Link Channels";
            Width = 380;
            Height = 420;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            _filter.Items.Add("All channels");
            foreach (string channel in SymbolLinkingGroupsModel.ChannelNames(SymbolLinkChannels.Channels))
            {
                _filter.Items.Add(channel);
                _target.Items.Add(channel);
            }
            _filter.SelectedIndex = 0;
            if (_target.Items.Count > 0)
                _target.SelectedIndex = 0;
            _filter.SelectionChanged += (s, e) =>
            {
                _channelFilter = _filter.SelectedIndex > 0 ? (string)_filter.SelectedItem : null;
                ShowRows();
            };

            Button set = new Button { Content = "Set channel", Padding = new Thickness(8, 2, 8, 2) };
            set.Click += (s, e) =>
            {
                string channel = _target.SelectedItem as string;
                SymbolLinkingGroupsModel.SetChannel(_rows.Where(r => r.IsTicked).Select(r => r.Window).ToList(), channel);
                _channelFilter = SymbolLinkingGroupsModel.FilterAfterSetting(_channelFilter, channel);
                ShowRows();
            };
            Button close = new Button { Content = "Close", Padding = new Thickness(8, 2, 8, 2), IsCancel = true };
            close.Click += (s, e) => Close();

            StackPanel bottom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            bottom.Children.Add(_target);
            bottom.Children.Add(set);
            bottom.Children.Add(close);
            DockPanel root = new DockPanel { Margin = new Thickness(12) };
            DockPanel.SetDock(_filter, Dock.Top);
            DockPanel.SetDock(bottom, Dock.Bottom);
            root.Children.Add(_filter);
            root.Children.Add(bottom);
            root.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
            ShowRows();
        }

        private void ShowRows()
        {
            _rows.Clear();
            _list.Children.Clear();
            MainDockForm dock = _host as MainDockForm;
            List<System.Windows.Forms.Form> forms = SymbolLinkingGroupsModel.WindowsToLookThrough(
                dock?.ChildForms, System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>());
            foreach (LinkedWindow window in SymbolLinkingGroupsModel.Rows(forms, SymbolLinkChannels.Channels, _channelFilter))
            {
                CheckBox check = new CheckBox { Content = window.Title + " (" + window.Channel + ")", Margin = new Thickness(0, 2, 0, 2) };
                _rows.Add(new LinkedWindowRow(window, check));
                _list.Children.Add(check);
            }
        }

        /// <summary>
        /// Opens the groups window over the host (a dock, or the window itself); where WPF can't
        /// open a window, the classic channels dialog opens instead.
        /// </summary>
        public static void ShowOrClassic(System.Windows.Forms.Form host, System.Windows.Forms.Form window)
        {
            try
            {
                ModernWindowHost.ShowDialog(new SymbolLinkingGroupsWindow(host), window);
            }
            catch (Exception)
            {
                using (SymbolLinkingChannelsForm classic = new SymbolLinkingChannelsForm(host))
                    classic.ShowDialog(window);
            }
        }
    }
}
