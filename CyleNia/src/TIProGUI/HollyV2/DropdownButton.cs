/*
 * Shows a caption, the current choice and a ▾ arrow as one button, and opens the option list in a
 * popup placed above it. SetChoices builds one row button per option. Clicking a row closes the
 * popup, stores the choice through Chosen and raises ChoiceMade with it. Setting Caption or Chosen
 * from code only rebuilds the shown content and never raises ChoiceMade, so syncing from a model
 * does not look like a user pick. The button and its rows use templates built in code, each with a
 * hover trigger that swaps one brush.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A Label ▾ button whose options pop up above it as an owned popup (so
    /// they float over the report above instead of clipping inside it). Used for
    /// Account / Side.</summary>
    public sealed class DropdownButton : Button
    {
        /// <summary>
        /// StaysOpen false closes the popup on a click outside it, and PlacementMode.Top opens it
        /// above the button.
        /// </summary>
        private readonly Popup _popup = new Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = PlacementMode.Top,
            PopupAnimation = PopupAnimation.None
        };
        /// <summary>
        /// Holds the row buttons; SetChoices clears and rebuilds it.
        /// </summary>
        private readonly StackPanel _items = new StackPanel();
        /// <summary>
        /// Both strings start empty and their setters turn null into empty, so ShowChosen can read
        /// Length without a null check.
        /// </summary>
        private string _caption = "";
        private string _chosen = "";

        public DropdownButton()
        {
            Padding = new Thickness(9, 3, 8, 3);
            Cursor = Cursors.Hand;
            // Not focusable, so opening the list does not take focus from another input.
            Focusable = false;
            HollyTheme.Size(this, FontSizeProperty, "Small");
            FontWeight = FontWeights.SemiBold;
            Margin = new Thickness(0, 0, 8, 0);
            VerticalAlignment = VerticalAlignment.Center;
            SetResourceReference(ForegroundProperty, "TextBrush");
            Template = BuildTemplate();

            var panel = new Border
            {
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(4),
                Margin = new Thickness(4), // room for the shadow inside the popup
                Child = _items,
                MinWidth = 120,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 3, Opacity = 0.45
                }
            };
            panel.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            panel.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            _popup.Child = panel;
            // Anchors the popup to this button, so Top placement is measured from it.
            _popup.PlacementTarget = this;

            Click += (s, e) => _popup.IsOpen = !_popup.IsOpen;
        }

        public string Caption
        {
            get => _caption;
            // Every set, even to the same value, rebuilds the shown content through ShowChosen.
            set { _caption = value ?? ""; ShowChosen(); }
        }

        /// <summary>The chosen option; user picks also fire <see cref="ChoiceMade"/>.</summary>
        public string Chosen
        {
            get => _chosen;
            set { _chosen = value ?? ""; ShowChosen(); }
        }

        /// <summary>
        /// Fires only for picks from the list, after Chosen has been updated.
        /// </summary>
        public event Action<string> ChoiceMade;

        /// <summary>
        /// Discards the old rows. The current choice is kept even if it is not among the new
        /// options, and only an empty choice defaults to the first option, without raising
        /// ChoiceMade.
        /// </summary>
        public void SetChoices(IEnumerable<string> choices)
        {
            _items.Children.Clear();
            foreach (string choice in choices)
            {
                string captured = choice;
                var row = new Button
                {
                    Content = captured, Cursor = Cursors.Hand, Focusable = false,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(9, 5, 14, 5)
                };
                HollyTheme.Size(row, FontSizeProperty, "Small");
                row.Template = RowTemplate();
                row.Click += (s, e) =>
                {
                    // The popup closes first, then Chosen updates the shown text, then listeners
                    // hear of the pick, so a handler that reads Chosen sees the new value.
                    _popup.IsOpen = false;
                    Chosen = captured;
                    ChoiceMade?.Invoke(captured);
                };
                _items.Children.Add(row);
            }
            if (string.IsNullOrEmpty(_chosen) && _items.Children.Count > 0)
                Chosen = (string)((Button)_items.Children[0]).Content;
        }

        /// <summary>
        /// Replaces Content with a fresh row: the muted caption plus a space when a caption is set,
        /// then the choice and the arrow. With an empty caption, only the choice and the arrow
        /// show.
        /// </summary>
        private void ShowChosen()
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            if (_caption.Length > 0)
            {
                var caption = new TextBlock
                {
                    Text = _caption + " ",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 3, 0)
                };
                caption.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                HollyTheme.Size(caption, TextBlock.FontSizeProperty, "Micro");
                row.Children.Add(caption);
            }
            row.Children.Add(new TextBlock
            {
                Text = _chosen, VerticalAlignment = VerticalAlignment.Center
            });
            var arrow = new TextBlock
            {
                Text = "▾",
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            arrow.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            HollyTheme.Size(arrow, TextBlock.FontSizeProperty, "Micro");
            row.Children.Add(arrow);
            Content = row;
        }

        /// <summary>
        /// A rounded inset border with template-bound padding. The border is named bd so the hover
        /// setter can target it and switch only its border brush to the accent.
        /// </summary>
        private static ControlTemplate BuildTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Border), "bd");
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            root.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
            root.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(content);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
            var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter
            {
                TargetName = "bd", Property = Border.BorderBrushProperty,
                Value = new DynamicResourceExtension("AccentBrush")
            });
            template.Triggers.Add(hover);
            return template;
        }

        /// <summary>
        /// Rows stay transparent so the popup surface shows through, their content is left-aligned,
        /// and hovering fills them with the soft accent brush.
        /// </summary>
        private static ControlTemplate RowTemplate()
        {
            var root = new FrameworkElementFactory(typeof(Border), "bd");
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            root.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
            root.AppendChild(content);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = root };
            var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter
            {
                TargetName = "bd", Property = Border.BackgroundProperty,
                Value = new DynamicResourceExtension("AccentBrushSoft")
            });
            template.Triggers.Add(hover);
            return template;
        }
    }
}
