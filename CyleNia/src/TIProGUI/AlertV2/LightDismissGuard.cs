using System;
using System.Windows.Controls.Primitives;

namespace CyleNia.TIProGUI.AlertV2
{
    // Tracks how a popup was closed. Closing by code is never a dismissal; opening resets it.
    // A dismissal is remembered briefly against the button that owns the popup.
    internal sealed class LightDismissGuard
    {
        private const int WindowMs = 300;

        private bool _closedByCode;
        private bool _shutByClick;
        private int _at;
        private object _target;

        public void Opening()
        {
            _closedByCode = false;
        }

        public void CloseByCode(Popup popup)
        {
            if (!popup.IsOpen) return;
            _closedByCode = true;
            popup.IsOpen = false;
        }

        // Wire this to the popup's Closed event. A dismissal is a close that was not made in
        // code; it is remembered against the button that owns the popup, for a moment.
        public void Closed(Popup popup, object target)
        {
            // A close made in code, or a Closed event that arrives while the popup is open again,
            // is not a dismissal.
            if (_closedByCode || popup.IsOpen) return;
            _shutByClick = true;
            _at = Environment.TickCount;
            _target = target;
        }

        // True once if the popup this target owns was just shut by a dismissal,
        // so that the button press about to toggle it can treat the press as a dismissal.
        public bool JustShutBy(object button)
        {
            // unchecked keeps the difference right when TickCount wraps past int.MaxValue. The
            // flag is cleared on every call, so a match is reported at most once.
            bool shut = _shutByClick
                && _target == button
                && unchecked(Environment.TickCount - _at) < WindowMs;
            _shutByClick = false;
            return shut;
        }
    }
}
