using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The rail's menu, and the entries it is read from.
    ///
    /// The entries come from the rail's own buttons, not from a list kept
    /// here: every tool you own is already a button on the rail, so the menu
    /// always has exactly the tools that are enabled.
    /// </summary>
    public static class AlertRailMenu
    {
        /// <summary>
        /// One entry of the menu. Its group is whatever the rail said about
        /// its tag, so the menu and the rail cannot disagree.
        /// </summary>
        public sealed class Entry
        {
            public string Tag;
            public string Name;
            public string Description;
            public string Glyph;
            public Geometry Icon;
            public bool Enabled;
            public int Group;

            /// <summary>
            /// The options this entry offers, for an entry that is where you
            /// reach a set of options rather than one thing. Supplied by the
            /// caller.
            /// </summary>
            public IList<Command> Choices;
        }

        /// <summary>
        /// One option of an entry that offers a set, or one extra command of
        /// the menu.
        /// </summary>
        public sealed class Command
        {
            public string Name;
            public string Description;
            public Action Invoke;
            public bool Checked;
            public Geometry Icon;
            public bool Enabled = true;
        }

        /// <summary>
        /// The entries of a rail's visible buttons, in the rail's groups and
        /// order. The pin button is left out.
        ///
        /// groupOf says which group each tag belongs to; anything it does not
        /// place keeps the group of the entry before it.
        /// </summary>
        public static List<Entry> Entries(IEnumerable<Button> buttons, Func<string, int> groupOf)
        {
            var entries = new List<Entry>();
            int group = 0;

            foreach (var button in buttons)
            {
                var tag = button.Tag as string;
                // Entries without a string tag are skipped, as is the pin button.
                if (string.IsNullOrEmpty(tag) || tag == "pin") continue;
                if (button.Visibility != Visibility.Visible) continue;

                // With no groupOf every entry lands in group 0, so the menu gets no separators
                // between tools.
                int chosen = groupOf == null ? 0 : groupOf(tag);
                // A negative group leaves the running group unchanged, so the entry joins the
                // group of the entry before it.
                if (chosen >= 0) group = chosen; // negative: an item that got no group of its own
                                                  // keeps the one it was last in, so it sits where it stands

                entries.Add(new Entry
                {
                    Tag         = tag,
                    Name        = button.Content as string ?? Convert.ToString(button.Content),
                    Description = AwRail.GetDescription(button),
                    Glyph       = AwRail.GetGlyph(button),
                    Icon        = AwRail.GetIcon(button),
                    Enabled     = button.IsEnabled,
                    Group       = group
                });
            }

            return entries;
        }

        /// <summary>
        /// Builds the rail's menu: its tools, then any extra commands, then
        /// how it displays.
        /// 
        /// Commands are supplied, not discovered.
        /// </summary>
        /// <param name="entries">The tools, in the rail's own groups and order.</param>
        /// <param name="act">Activates a tool - the rail's own button handlers.</param>
        /// <param name="current">How the rail displays now.</param>
        /// <param name="choose">Applies one way of displaying.</param>
        public static ContextMenu Build(IList<Entry> entries, Action<string> act,
                                        AlertRailDisplay current, Action<AlertRailDisplay> choose,
                                        Style menuStyle, Style itemStyle, Style separatorStyle,
                                        IList<Command> commands = null)
        {
            var menu = new ContextMenu { Style = menuStyle };

            // Starting from the first entry's group means no separator is added before the first
            // item.
            int last = entries.Count == 0 ? 0 : entries[0].Group;
            foreach (var entry in entries)
            {
                if (entry.Group != last) menu.Items.Add(new Separator { Style = separatorStyle });
                last = entry.Group;

                var tag = entry.Tag;

                if (entry.Choices != null)
                {
                    foreach (var choice in entry.Choices)
                    {
                        // Copied into a local so each click runs this choice's action, even if the
                        // Choices list changes later.
                        var invoke = choice.Invoke;

                        var item = new MenuItem
                        {
                            Header = choice.Name, Tag = tag,
                            Icon = IconOf(new Entry { Icon = choice.Icon }),
                            IsChecked = choice.Checked,
                            IsEnabled = entry.Enabled && choice.Enabled,
                            Style = itemStyle
                        };

                        // A choice's description is its tooltip, as a flat
                        // tool's is.
                        if (!string.IsNullOrEmpty(choice.Description)) item.ToolTip = choice.Description;
                        item.Click += (s, e) => invoke?.Invoke();
                        menu.Items.Add(item);
                    }
                    // An entry with choices is replaced by its choices; the entry itself gets no
                    // item and never calls act.
                    continue;
                }

                var mi = new MenuItem
                {
                    Header   = entry.Name,
                    Tag      = tag,
                    Icon     = IconOf(entry),
                    IsEnabled = entry.Enabled,
                    Style    = itemStyle
                };

                if (!string.IsNullOrEmpty(entry.Description)) mi.ToolTip = entry.Description;
                // tag is a per-iteration local, so each item activates its own tool.
                mi.Click += (s, e) => act(tag);

                menu.Items.Add(mi);
            }

            if (commands != null && commands.Count > 0)
            {
                // Separators are added only after existing items, so the menu never opens with a
                // rule.
                if (menu.Items.Count > 0) menu.Items.Add(new Separator { Style = separatorStyle });

                foreach (var command in commands)
                {
                    var invoke = command.Invoke;

                    var item = new MenuItem
                    {
                        Header = command.Name,
                        IsEnabled = command.Enabled,
                        Style = itemStyle
                    };

                    if (!string.IsNullOrEmpty(command.Description)) item.ToolTip = command.Description;
                    item.Click += (s, e) => invoke?.Invoke();

                    menu.Items.Add(item);
                }
            }

            if (menu.Items.Count > 0) menu.Items.Add(new Separator { Style = separatorStyle });

            // How the rail displays: the same choice the settings panel makes,
            // so the menu can show OR hide the rail without going to its panel.
            foreach (var display in new[] {
                     AlertRailDisplay.Shown, AlertRailDisplay.AutoHide, AlertRailDisplay.Menu})
            {
                // Copied so each click handler keeps its own display value.
                var chosen = display;

                var item = new MenuItem
                {
                    Header     = AlertRailDisplays.Name(display),
                    Tag        = display,
                    IsCheckable = true,
                    IsChecked  = display == current,
                    Style      = itemStyle
                };

                item.Click += (s, e) => choose(chosen);
                menu.Items.Add(item);
            }

            return menu;
        }

        /// <summary>
        /// Whether an element is a text input, or inside one: a text box, a
        /// password box or a combo box.
        /// </summary>
        public static bool IsOverTextInput(DependencyObject source)
        {
            for (var at = source; at != null; at = ParentOf(at))
            {
                // Walks up from the source, so a click on a part inside a text box or combo box
                // still counts.
                if (at is TextBoxBase || at is PasswordBox || at is ComboBox) return true;
            }

            return false;
        }

        /// <summary>
        /// The visual parent, or the logical one where there is none.
        /// </summary>
        static DependencyObject ParentOf(DependencyObject at)
        {
            // Content elements such as a Run have no visual parent, so the walk falls back to the
            // logical tree.
            var parent = at is Visual || at is Visual3D ? VisualTreeHelper.GetParent(at) : null;

            return parent ?? LogicalTreeHelper.GetParent(at);
        }

        /// <summary>
        /// The entry's icon: the rail's own path when it has one, otherwise
        /// the icon font's glyph.
        /// </summary>
        static UIElement IconOf(Entry entry)
        {
            if (entry.Icon != null)
            {
                var icon = new Path
                {
                    Data = entry.Icon, Stretch = Stretch.Uniform, Width = 14, Height = 14,
                    IsHitTestVisible = false
                };
                // A resource reference, so the icon follows a theme brush change after the menu is
                // built.
                icon.SetResourceReference(Shape.FillProperty, "TextMutedBrush");

                return icon;
            }

            if (string.IsNullOrEmpty(entry.Glyph)) return null;

            var block = new TextBlock
            {
                Text = entry.Glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                IsHitTestVisible = false
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            return block;
        }
    }
}
