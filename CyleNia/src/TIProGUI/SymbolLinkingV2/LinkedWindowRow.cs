/*
 * Pairs a linked window with the check box that selects it, so the tick state lives in the box
 * itself and is read from and written to it directly.
 */
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.SymbolLinkingV2
{
    // One listed window and the check box that picks it.
    public sealed class LinkedWindowRow
    {
        private readonly CheckBox _check;

        internal LinkedWindowRow(LinkedWindow window, CheckBox check)
        {
            Window = window;
            _check = check;
        }

        public LinkedWindow Window { get; }
        public string Title => Window.Title;
        public string Channel => Window.Channel;

        public bool IsTicked
        {
            // An unset or indeterminate box (null) reads as not ticked.
            get => _check.IsChecked == true;
            set => _check.IsChecked = value;
        }
    }
}
