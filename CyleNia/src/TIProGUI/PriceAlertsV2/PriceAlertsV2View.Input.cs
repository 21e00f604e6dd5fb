using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public partial class PriceAlertsV2View
    {
        #region Grid input

        /// <summary>
        /// The nearest element of the given type from the source upwards, through the visual tree
        /// where there is one and the logical tree otherwise.
        /// </summary>
        private static T AncestorOf<T>(object source) where T : DependencyObject
        {
            var node = source as DependencyObject;
            while (node != null)
            {
                if (node is T found)
                    return found;
                // Visual parents are followed where possible; content elements such as a Run have
                // only logical parents, and without this the walk would stop there.
                node = node is Visual || node is Visual3D
                    ? VisualTreeHelper.GetParent(node)
                    : LogicalTreeHelper.GetParent(node);
            }
            return null;
        }

        private void AlertGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A click on a button inside a row is left to the button and does not activate the
            // symbol.
            if (AncestorOf<ButtonBase>(e.OriginalSource) != null)
                return;
            if (AncestorOf<DataGridRow>(e.OriginalSource)?.Item is PriceAlertRow row)
                SymbolActivated?.Invoke(row, false);
        }

        private void AlertGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (AncestorOf<ButtonBase>(e.OriginalSource) != null)
                return;
            if (AncestorOf<DataGridRow>(e.OriginalSource)?.Item is PriceAlertRow row)
                SymbolActivated?.Invoke(row, true);
        }

        /// <summary>
        /// Enter opens the one selected alert to edit; Delete asks about the selection. Not while a card
        /// is open, so typing into a field does not act on the alert behind it.
        /// </summary>
        private void AlertGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A card takes the keys, so Enter or Delete typed into it does not act on the selected
            // alert.
            if (AnyCardOpen)
                return;
            if (e.Key == Key.Return && SelectedRows.Count == 1)
            {
                e.Handled = true;
                EditSelected();
            }
            else if (e.Key == Key.Delete && SelectedRows.Count > 0)
            {
                e.Handled = true;
                DeleteSelected();
            }
        }

        /// <summary>
        /// Esc closes the topmost card, Enter applies the open plus picker, and Ctrl+N starts a new alert
        /// when no card is open and the surface is not locked.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // Esc is honoured only if nothing earlier handled it; CloseTopCard returning false
            // lets Esc through when no card is open.
            if (!e.Handled && e.Key == Key.Escape && CloseTopCard())
            {
                e.Handled = true;
                return;
            }
            if (TryEnterAppliesPlus(e))
            {
                e.Handled = true;
                return;
            }
            // Ctrl+N is refused while a card is open or the surface is locked.
            if (e.Handled || AnyCardOpen || IsLocked)
                return;
            if (e.Key == Key.N && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                NewAlert(null);
            }
        }

        #endregion

        #region Whole-surface commands

        /// <summary>Edit what is selected. No-op unless exactly one alert is.</summary>
        private void EditSelected()
        {
            var rows = SelectedRows;
            if (rows.Count == 1)
                EditAlert(rows[0]);
        }

        /// <summary>Ask about what is selected. No-op with nothing selected.</summary>
        private void DeleteSelected()
        {
            var rows = SelectedRows;
            if (rows.Count > 0)
                ConfirmDelete(rows);
        }

        /// <summary>Share what is selected. No-op with nothing selected.</summary>
        private void ShareSelected()
        {
            var rows = SelectedRows;
            if (rows.Count > 0)
                ShareRequested?.Invoke(rows);
        }

        /// <summary>
        /// Asks before deleting the given alerts; the delete is only reported once confirmed.
        /// </summary>
        public void ConfirmDelete(IList<PriceAlertRow> rows)
        {
            if (rows == null || rows.Count == 0)
                return;
            // One alert is named in the text; several are only counted.
            var symbols = rows.Count == 1 ? rows[0].Symbol + " " + rows[0].DirectionText.ToLowerInvariant()
                + " $" + rows[0].PriceText + ". It is removed from your account and from every window."
                : "They are removed from your account and from every window.";
            ShowConfirm("Delete " + (rows.Count == 1 ? "this price alert?" : rows.Count + " price alerts?"),
                symbols, "Delete", () => DeleteConfirmed?.Invoke(rows), danger: true);
        }

        #endregion

        #region Themed confirm

        private Action _confirmed, _declined;

        /// <summary>
        /// Shows the themed confirm card. <paramref name="declined"/> runs when the user backs out
        /// instead, by Esc or by clicking outside the card.
        /// </summary>
        public void ShowConfirm(string title, string text, string yes, Action confirmed, Action declined = null, bool danger = false)
        {
            ConfirmTitle.Text = title;
            ConfirmText.Text = text;
            ConfirmOk.Content = yes;
            ConfirmOk.Style = (Style)FindResource(danger ? "Pa.DangerButton" : "Mc.PrimaryButton");
            _confirmed = confirmed;
            _declined = declined;
            ConfirmLayer.Visibility = Visibility.Visible;
            // Focus goes to the confirm button so Enter confirms and Esc declines through
            // OnPreviewKeyDown.
            ConfirmOk.Focus();
        }

        private void CloseConfirm()
        {
            ConfirmLayer.Visibility = Visibility.Collapsed;
            _confirmed = null;
            _declined = null;
        }

        private void Decline()
        {
            // Read before CloseConfirm clears it, then run after the card is closed so the
            // callback may open another card.
            var declined = _declined;
            CloseConfirm();
            declined?.Invoke();
        }

        private void ConfirmScrim_MouseDown(object sender, MouseButtonEventArgs e) => Decline();

        /// <summary>
        /// Enter with no modifiers applies the open plus picker, unless a button or selector inside the
        /// picker is where it was pressed.
        /// </summary>
        private bool TryEnterAppliesPlus(KeyEventArgs e)
        {
            if (e.Key != Key.Return || e.Handled || Keyboard.Modifiers != ModifierKeys.None || plusOverlay.Visibility != Visibility.Visible || _plusDraft == null)
                return false;
            // a focused button or selector still decides what Enter means, so the picker's own choices
            // keep working; anywhere else applies
            if (AncestorOf<Button>(e.OriginalSource) is { } button && plusCard.IsAncestorOf(button)
                || AncestorOf<Selector>(e.OriginalSource) is { } selector && plusCard.IsAncestorOf(selector))
                return false;
            // Called with null arguments; PlusApply_Click is assumed not to read them.
            PlusApply_Click(null, null);
            return true;
        }

        /// <summary>Close the topmost card; true if one was open.</summary>
        private bool CloseTopCard()
        {
            // Checked in this order, so Esc closes the card nearest the top first and only one
            // card per press.
            if (ConfirmLayer.Visibility == Visibility.Visible) { Decline(); return true; }
            if (RearmLayer.Visibility == Visibility.Visible) { CloseRearm(); return true; }
            if (ActionsLayer.Visibility == Visibility.Visible) { CloseActions(); return true; }
            if (plusOverlay.Visibility == Visibility.Visible) { ClosePlusPicker(); return true; }
            if (ColorsLayer.Visibility == Visibility.Visible) { CloseColors(); return true; }
            if (ViewLayer.Visibility == Visibility.Visible) { CloseViewPicker(); return true; }
            if (railOverlay.Visibility == Visibility.Visible) { CloseRailPicker(); return true; }
            if (ColumnsLayer.Visibility == Visibility.Visible) { CloseColumns(); return true; }
            if (DockLayer.Visibility == Visibility.Visible) { CloseDockPicker(); return true; }
            return false;
        }

        /// <summary>
        /// True while any card is open, used to stop shortcuts from acting on the alert behind one.
        /// </summary>
        public bool AnyCardOpen => EditorLayer.Visibility == Visibility.Visible
            || ConfirmLayer.Visibility == Visibility.Visible
            || RearmLayer.Visibility == Visibility.Visible
            || ColumnsLayer.Visibility == Visibility.Visible || DockLayer.Visibility == Visibility.Visible
            || ColorsLayer.Visibility == Visibility.Visible || ViewLayer.Visibility == Visibility.Visible
            || plusOverlay.Visibility == Visibility.Visible || railOverlay.Visibility == Visibility.Visible
            || ActionsLayer.Visibility == Visibility.Visible;

        #endregion

        #region Theme, fonts, and redraws

        /// <summary>
        /// The palette changed: rebuild the status brushes and the total's colour. Deferred to the
        /// dispatcher.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Deferred so the palette has finished changing before the brushes are rebuilt;
            // skipped if the view was disposed meanwhile.
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) RefreshColors(); }));
        }

        /// <summary>
        /// The working and expired pairs, each an ink and its 15 percent wash, and the warning ink, in a
        /// light and a dark form.
        /// </summary>
        private void ApplyStatusColors()
        {
            bool light = ThemePalette.IsLight;

            SetStatusPair("Pa.Working", light ? Color.FromRgb(0x2F, 0x5F, 0xD0) : Color.FromRgb(0x7F, 0xA6, 0xFF));
            SetStatusPair("Pa.Expired", light ? Color.FromRgb(0x8E, 0x2A, 0x9A) : Color.FromRgb(0xD5, 0x8A, 0xE0));
            var warn = new SolidColorBrush(light ? Color.FromRgb(0xA3, 0x62, 0x00) : Color.FromRgb(0xF0, 0xB4, 0x4C));
            warn.Freeze();
            Resources["Pa.WarnFg"] = warn;
        }

        private void SetStatusPair(string key, Color ink)
        {
            var fg = new SolidColorBrush(ink);
            fg.Freeze();
            // Alpha 0x26 is 38 of 255, about 15 percent, over the same ink.
            var bg = new SolidColorBrush(Color.FromArgb(0x26, ink.R, ink.G, ink.B)); // 15%
            bg.Freeze();
            Resources[key + "Fg"] = fg;
            Resources[key + "Bg"] = bg;
        }

        private void RefreshColors()
        {
            ApplyStatusColors();
            // The total's brush is a resource reference, but it is reassigned so the gain, loss or
            // muted choice matches the new palette.
            UpdateTotal();
        }

        /// <summary>
        /// The font changed: apply it, deferred to the dispatcher like the theme hook.
        /// </summary>
        private void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) ApplyFont(); }));
        }

        #endregion
    }
}
