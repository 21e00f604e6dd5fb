/*
 * Builds two Brokerage option panes in code from shared helpers. Each helper makes one styled
 * control and binds it to "Values.<setting>" on the inherited DataContext, which is the
 * OptionsModel. A setting name must match an OptionsValues property exactly, because a misspelled
 * WPF binding path fails without an exception.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// The controls of the options panes built in code, bound to the OptionsModel that is
    /// their DataContext.
    /// </summary>
    internal static class PaneParts
    {
        public static TextBlock Label(string text)
        {
            TextBlock label = new TextBlock { Text = text, Margin = new Thickness(0, 14, 0, 6) };
            // A resource reference, not a copied style, so the label restyles when the theme's
            // dictionaries change; the 14-point top margin separates sections.
            label.SetResourceReference(FrameworkElement.StyleProperty, "Mc.SectionLabel");
            return label;
        }

        public static CheckBox Check(string text, string setting)
        {
            CheckBox box = new CheckBox { Content = text, Margin = new Thickness(0, 0, 0, 6) };
            box.SetResourceReference(FrameworkElement.StyleProperty, "Mc.Check");
            // The two-way binding writes every tick straight into the edited values, so HasChanges
            // on the model updates at once.
            box.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Values." + setting) { Mode = BindingMode.TwoWay });
            return box;
        }

        public static RadioButton Radio(string text, string setting, string group)
        {
            // Radios with the same GroupName uncheck each other, and each unchecked radio pushes
            // false to its own bound setting.
            RadioButton radio = new RadioButton { Content = text, GroupName = group, Margin = new Thickness(0, 0, 0, 6) };
            radio.SetResourceReference(FrameworkElement.StyleProperty, "Mc.Radio");
            radio.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Values." + setting) { Mode = BindingMode.TwoWay });
            return radio;
        }

        public static FrameworkElement Number(string text, string setting)
        {
            // The fixed 200-wide caption lines up the boxes of consecutive number rows.
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(new TextBlock { Text = text, Width = 200, VerticalAlignment = VerticalAlignment.Center });
            NumberBox box = new NumberBox { Width = 100 };
            // With an Explicit trigger, typing changes nothing until NumberBox.Commit runs on
            // Enter or lost focus, and text that is not a number is put back.
            box.SetBinding(TextBox.TextProperty, new Binding("Values." + setting) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
            row.Children.Add(box);
            return row;
        }
    }

    /// <summary>Brokerage / Connect: how Brokerage Plus keeps its brokers connected.</summary>
    public class BrokerageConnectPane : UserControl
    {
        public BrokerageConnectPane()
        {
            // No DataContext is set here, so the bindings resolve against the one the pane
            // inherits from its host.
            StackPanel panel = new StackPanel();
            panel.Children.Add(PaneParts.Label("BROKER CONNECTIONS"));
            panel.Children.Add(PaneParts.Check("Reconnect to the brokers by itself after a connection is lost", "AutoReconnectBrokers"));
            Content = panel;
        }
    }

    /// <summary>Brokerage / Calculations: the prices and steps order sizes and prices are worked out with.</summary>
    public class BrokerageCalculationsPane : UserControl
    {
        public BrokerageCalculationsPane()
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(PaneParts.Label("PRICE USED FOR CALCULATIONS"));
            // "Last trade" and "Bid or ask" share the CalcPrice group, so the UI keeps at most one
            // of UseLastTradePrice and UseBidAsk true.
            panel.Children.Add(PaneParts.Radio("Last trade", "UseLastTradePrice", "CalcPrice"));
            panel.Children.Add(PaneParts.Radio("Bid or ask", "UseBidAsk", "CalcPrice"));
            panel.Children.Add(PaneParts.Label("STEPS"));
            // WPF converts the committed text to the bound property's type.
            panel.Children.Add(PaneParts.Number("Price step (dollars)", "IncrementDollars"));
            panel.Children.Add(PaneParts.Number("Quantity step (shares)", "IncrementShares"));
            panel.Children.Add(PaneParts.Label("LIMITS"));
            panel.Children.Add(PaneParts.Number("Largest order (dollars)", "MaxDollars"));
            panel.Children.Add(PaneParts.Number("Largest order (shares)", "MaxShares"));
            Content = panel;
        }
    }
}
