/*
 * Builds the Layouts options page in code, top to bottom, as section labels followed by check
 * boxes and radio groups. Every control binds two-way to a property of the OptionsModel's Values,
 * so each change reaches the edited copy at once and only reaches the program on Save. The panel
 * sits in a ScrollViewer whose scrollbar appears only when the page is taller than its space.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// Layouts: whether the layout is saved on exit, where new windows open, and how classic
    /// windows of a layout are opened. Its DataContext is the OptionsModel.
    /// </summary>
    public class LayoutsPage : UserControl
    {
        public LayoutsPage()
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            panel.Children.Add(Label("SAVE THE LAYOUT WHEN THE PROGRAM CLOSES"));
            // The three radios form one group, so choosing one unchecks the others and sets their
            // bound settings to false.
            panel.Children.Add(Radio("Always", "SaveLayoutAlways", "SaveLayout"));
            panel.Children.Add(Radio("Never", "SaveLayoutNever", "SaveLayout"));
            panel.Children.Add(Radio("Ask me", "SaveLayoutAsk", "SaveLayout"));
            panel.Children.Add(Label("NEW WINDOWS"));
            panel.Children.Add(Check("Open new windows relative to the main window", "OpenRelativeToMainWindow"));
            panel.Children.Add(Check("Open new windows in a dock window", "OpenInDockWindow"));
            panel.Children.Add(Check("Show the instructions for docked windows", "ShowDockedWindowInstructions"));
            panel.Children.Add(Label("COLUMNS"));
            panel.Children.Add(Check("Size columns to fit their contents", "AutosizeColumns"));
            panel.Children.Add(Check("Let columns be narrower than their minimum", "IgnoreMinColumnSizes"));
            panel.Children.Add(Label("OLDER LAYOUTS"));
            panel.Children.Add(Check("Open classic windows as v2 windows", "OpenClassicWindowsAsV2"));
            panel.Children.Add(Check("Show a summary after a layout was opened as v2 windows", "ShowLayoutConversionSummary"));
            panel.Children.Add(Check("Warn before sharing a layout that uses a private symbol list", "WarnOnPrivateList"));
            panel.Children.Add(Label("THE BEAKER BUTTON OPENS"));
            // The beaker choices are a second group, kept apart from the save-layout radios by
            // their different group name.
            panel.Children.Add(Radio("OddsMaker Quant", "BeakerOpensOddsMakerQuant", "Beaker"));
            panel.Children.Add(Radio("OddsMaker Classic", "BeakerOpensOddsMakerClassic", "Beaker"));
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        }

        private static TextBlock Label(string text)
        {
            TextBlock label = new TextBlock { Text = text, Margin = new Thickness(0, 14, 0, 6) };
            // StyleProperty here is the FrameworkElement property UserControl inherits, looked up
            // as a live resource so theme changes restyle the control.
            label.SetResourceReference(StyleProperty, "Mc.SectionLabel");
            return label;
        }

        private static CheckBox Check(string text, string setting)
        {
            CheckBox box = new CheckBox { Content = text, Margin = new Thickness(0, 0, 0, 6) };
            box.SetResourceReference(StyleProperty, "Mc.Check");
            // The path is "Values." plus the setting name, which must match an OptionsValues
            // property, or the box silently binds to nothing.
            box.SetBinding(ToggleButtonChecked, new Binding("Values." + setting) { Mode = BindingMode.TwoWay });
            return box;
        }

        private static RadioButton Radio(string text, string setting, string group)
        {
            // The "Layouts" prefix sets these groups apart from groups that other panes of the
            // same window name with the same short word.
            RadioButton radio = new RadioButton { Content = text, GroupName = "Layouts" + group, Margin = new Thickness(0, 0, 0, 6) };
            radio.SetResourceReference(StyleProperty, "Mc.Radio");
            radio.SetBinding(ToggleButtonChecked, new Binding("Values." + setting) { Mode = BindingMode.TwoWay });
            return radio;
        }

        /// <summary>
        /// CheckBox and RadioButton both derive from ToggleButton, so this one property serves both
        /// helpers.
        /// </summary>
        private static readonly DependencyProperty ToggleButtonChecked = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty;
    }
}
