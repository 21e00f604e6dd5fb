/*
 * Shows a modal picker of race setups and reports the one the user accepts. The constructor calls
 * Build, which makes a WPF tree of title, tile list and footer and hands it to
 * ModernFrameChrome.Attach, whose result becomes the form's content. Tiles come from Rows, which
 * wraps each usable entry of GlobalDataSettings.RaceSetups in a Row with a converted picture.
 * Accept, reached by the Launch button or a double-click, copies the selected row's setup into
 * Chosen, so callers read Chosen or ChosenConfig once the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernTheme;
using ModernPalette = CyleNia.TIProGUI.ModernTheme.ModernThemeService;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
    /// <summary>
    /// Picks which race to run. Every configured race is shown as a tile with
    /// its picture and name; Launch and Cancel are always reachable, and while
    /// no races have arrived the window says so and Launch stays disabled.
    /// </summary>
    public sealed class RaceLauncherV2 : Form
    {
        /// <summary>
        /// Uses the same null and blank-name test as Rows, so it is true exactly when the launcher
        /// would show at least one tile. A null RaceSetups makes the chain null, and "== true"
        /// turns that into false.
        /// </summary>
        public static bool HasRaces =>
            GlobalDataSettings.RaceSetups?.Any(setup => setup != null && !string.IsNullOrWhiteSpace(setup.Name)) == true;

        /// <summary>
        /// Stays null until Accept runs with a selected row, so after Cancel or closing the window
        /// it is still null.
        /// </summary>
        public RaceSetup Chosen { get; private set; }
        /// <summary>
        /// Gives an empty string both when nothing was chosen and when the chosen setup has a null
        /// Config.
        /// </summary>
        public string ChosenConfig => Chosen?.Config ?? "";

        /// <summary>
        /// Kept as a field because Build fills it and Accept later reads its SelectedItem.
        /// </summary>
        private readonly System.Windows.Controls.ListBox _list = new System.Windows.Controls.ListBox();

        public RaceLauncherV2()
        {
            Text = "Race Launcher";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(940, 700);
            MinimumSize = new System.Drawing.Size(620, 420);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            // Build runs during construction, so the list, its items and the Launch button state
            // are fixed before the form is shown.
            Controls.Add(ModernFrameChrome.Attach(this, Build(), ModernIcons.Get("Mc.Icon.Race")));
            ModernTitleBar.Follow(this);
        }

        private FrameworkElement Build()
        {
            // Three rows: the title and footer take their natural height and the star row gives
            // the list all remaining space. The merged race theme supplies the brush keys looked
            // up below and in the XAML strings.
            var root = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Resources = { MergedDictionaries = { RaceTheme.Make(ModernThemeService.Current, RaceAccent.ForApp(ModernThemeService.Accent)) } }
            };
            // A resource reference rather than a fixed brush, so the background follows whatever
            // "Bg" resolves to in scope.
            root.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "Bg");

            var title = new Border { Padding = new Thickness(14, 8, 14, 8), BorderThickness = new Thickness(0, 0, 0, 1) };
            title.SetResourceReference(Border.BackgroundProperty, "TitleBar");
            title.SetResourceReference(Border.BorderBrushProperty, "ChipLine");
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBlock { Text = "Race Launcher", FontSize = 14, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            var hint = new TextBlock { Text = "Pick a race", FontSize = 11, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            header.Children.Add(name);
            header.Children.Add(hint);
            title.Child = header;
            Grid.SetRow(title, 0);
            root.Children.Add(title);

            // Rows is read once here, so races added to the settings later do not appear while
            // this window is open.
            _list.ItemsSource = Rows();
            // The templates are parsed from strings at run time, so a malformed string throws
            // here, inside the constructor.
            _list.ItemTemplate = (DataTemplate)XamlReader.Parse(TileXaml);
            _list.ItemContainerStyle = (Style)XamlReader.Parse(TileContainerXaml);
            _list.ItemsPanel = (ItemsPanelTemplate)XamlReader.Parse(WrapXaml);
            _list.BorderThickness = new Thickness(0);
            _list.Background = System.Windows.Media.Brushes.Transparent;
            _list.Margin = new Thickness(8);
            _list.MouseDoubleClick += (_, _) => Accept();
            // With horizontal scrolling off the WrapPanel gets a finite width, so tiles wrap into
            // rows and only vertical scrolling remains.
            ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
            Grid.SetRow(_list, 1);
            root.Children.Add(_list);

            // Preselecting the first tile lets Enter launch straight away. With an empty list the
            // index stays -1.
            _list.SelectedIndex = _list.Items.Count == 0 ? -1 : 0;

            var footer = new Border { Padding = new Thickness(14, 10, 14, 10), BorderThickness = new Thickness(0, 1, 0, 0) };
            footer.SetResourceReference(Border.BorderBrushProperty, "ChipLine");
            var actions = new DockPanel { LastChildFill = false };
            var note = new TextBlock
            {
                Text = _list.Items.Count == 0 ? "No races have arrived from the server yet." : "",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            note.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            DockPanel.SetDock(note, System.Windows.Controls.Dock.Left);
            actions.Children.Add(note);
            // Enabled only when tiles exist, matching the note shown in that case. IsDefault ties
            // it to the Enter key.
            var ok = new System.Windows.Controls.Button { Content = "Launch", Padding = new Thickness(16, 4, 16, 4), IsDefault = true, IsEnabled = _list.Items.Count > 0 };
            var cancel = new System.Windows.Controls.Button { Content = "Cancel", Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            ok.Click += (_, _) => Accept();
            // Cancel sets DialogResult without touching Chosen.
            cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            // Docked children take their edge in insertion order, so Launch sits at the far right
            // and Cancel just left of it. LastChildFill is false so Cancel does not stretch.
            DockPanel.SetDock(ok, System.Windows.Controls.Dock.Right);
            DockPanel.SetDock(cancel, System.Windows.Controls.Dock.Right);
            actions.Children.Add(ok);
            actions.Children.Add(cancel);
            footer.Child = actions;
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);
            return root;
        }

        private void Accept()
        {
            // A double-click or Launch with nothing selected does nothing.
            if (_list.SelectedItem is not Row row)
            {
                return;
            }

            // Chosen is set before DialogResult and Close, so it is already filled when the
            // caller's ShowDialog returns.
            Chosen = row.Setup;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static List<Row> Rows()
        {
            // A null list counts as empty, and null setups or blank names are dropped. For
            // example, three setups with one blank name yield two tiles.
            return (GlobalDataSettings.RaceSetups ?? new List<RaceSetup>())
                .Where(setup => setup != null && !string.IsNullOrWhiteSpace(setup.Name))
                .Select(setup => new Row(setup))
                .ToList();
        }

        /// <summary>A race as shown in the list: its name plus its picture.</summary>
        private sealed class Row
        {
            public Row(RaceSetup setup)
            {
                Setup = setup;
                Name = setup.Name;
                // The picture is converted once per row. It is null when the setup has no image or
                // conversion fails, and the tile then shows an empty box.
                Picture = Convert(setup.Image);
            }

            public RaceSetup Setup { get; private set; }
            public string Name { get; private set; }
            public ImageSource Picture { get; private set; }

            private static ImageSource Convert(System.Drawing.Image image)
            {
                if (image == null)
                {
                    return null;
                }

                try
                {
                    using (var stream = new MemoryStream())
                    {
                        // System.Drawing images and WPF image sources are unrelated types, so the
                        // image is bridged through PNG bytes in memory. Position is reset because
                        // Save leaves the stream at its end.
                        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        stream.Position = 0;
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad decodes everything during EndInit, so the bitmap no longer needs
                        // the stream that the using block disposes. Freeze makes it read-only and
                        // usable from other threads.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        return bitmap;
                    }
                }
                catch (System.Exception problem)
                {
                    problem.ToString();
                    return null;
                }
            }
        }

        /// <summary>
        /// Each tile is a 104-pixel column with a 64-by-64 picture box and a wrapped caption, bound
        /// to Row's Picture and Name.
        /// </summary>
        private const string TileXaml =
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "  <StackPanel Width='104' Margin='6'>" +
            "    <Border Width='64' Height='64' CornerRadius='6' HorizontalAlignment='Center'" +
            "            Background='{DynamicResource Tile}'>" +
            "      <Image Source='{Binding Picture}' Stretch='Uniform' Margin='4' />" +
            "    </Border>" +
            "    <TextBlock Text='{Binding Name}' FontSize='11' TextWrapping='Wrap' TextAlignment='Center'" +
            "               Margin='0,6,0,0' Foreground='{DynamicResource Ink}' />" +
            "  </StackPanel></DataTemplate>";

        /// <summary>
        /// Replaces the default item look. Hover shows the "Hover" brush and selection the "Tile"
        /// brush. The selected trigger comes later, so it wins when both apply.
        /// </summary>
        private const string TileContainerXaml =
            "<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
            "       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ListBoxItem'>" +
            "  <Setter Property='Template'><Setter.Value>" +
            "    <ControlTemplate TargetType='ListBoxItem'>" +
            "      <Border x:Name='plate' CornerRadius='8' Background='Transparent' Padding='2'>" +
            "        <ContentPresenter />" +
            "      </Border>" +
            "      <ControlTemplate.Triggers>" +
            "        <Trigger Property='IsMouseOver' Value='True'>" +
            "          <Setter TargetName='plate' Property='Background' Value='{DynamicResource Hover}' />" +
            "        </Trigger>" +
            "        <Trigger Property='IsSelected' Value='True'>" +
            "          <Setter TargetName='plate' Property='Background' Value='{DynamicResource Tile}' />" +
            "        </Trigger>" +
            "      </ControlTemplate.Triggers>" +
            "    </ControlTemplate>" +
            "  </Setter.Value></Setter></Style>";

        /// <summary>
        /// Lays tiles left to right and starts a new line when the width runs out.
        /// </summary>
        private const string WrapXaml =
            "<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "  <WrapPanel /></ItemsPanelTemplate>";
    }
}
