using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ModernActions
{
    // What the Actions card is opened with.
    public sealed class ActionsCardRequest
    {
        public Actions Current;
        public Form Owner;
        public AlertActionsFor Kind;
        public string WindowName;
        public string Intro;
        /// <summary>
        /// The text shown when the window cannot pop up.
        /// </summary>
        public string NoPopUpReason;
        public IReadOnlyList<ActionsCardEvent> Events;
        /// <summary>
        /// Unset, the card lets the window pop up.
        /// </summary>
        public bool CanPopUp = true;
    }

    // One event the card lets the operator turn on or off.
    public sealed class ActionsCardEvent
    {
        /// <summary>
        /// Identifies the event; Label is what the operator sees.
        /// </summary>
        public string Key;
        public string Label;
        public string Note;
        public bool On;
    }
}
