using System;
using System.ComponentModel;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    /// <summary>
    /// One option in the column chooser, for a check box in a WPF list.
    ///
    /// Setting <see cref="Visible"/> hands the new value to the code that shows or hides the column.
    /// </summary>
    public sealed class MeColumnChoice : INotifyPropertyChanged
    {
        private bool _visible;
        private readonly Action<bool> _apply;

        public MeColumnChoice(string name, string detail, bool visible, Action<bool> apply)
        {
            Name = name;
            Detail = detail;
            _visible = visible;
            _apply = apply;
        }

        public string Name { get; }
        public string Detail { get; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                // An unchanged value returns early, so the apply callback and the change notice
                // fire only on a real change.
                if (_visible == value) return;
                _visible = value;
                // The apply callback runs before listeners are notified, and it may be null.
                _apply?.Invoke(value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Visible"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
