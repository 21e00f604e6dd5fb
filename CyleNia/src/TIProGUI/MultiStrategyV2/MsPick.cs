/*
 * Wraps one parsed strategy candidate as a bindable item for an alert dialog, with its display
 * title, its color and whether it is off. It tracks three flags: Selected, Added and Here. CanAdd
 * and ButtonText are computed from Added and Here, so changing either flag raises change notices
 * for both computed properties as well.
 */
using System.ComponentModel;
using System.Windows.Forms;
using DrawingColor = System.Drawing.Color;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>One strategy offered in an alert dialog.</summary>
    public sealed class MsPick : INotifyPropertyChanged
    {
        public MsPick(MsCandidate candidate, string detail, Form window = null)
        {
            Candidate = candidate;
            // A null detail is stored as an empty string, so bindings never see null.
            Detail    = detail ?? "";
            Window    = window;
        }

        /// <summary>The colors and disabled bit, already parsed out.</summary>
        public MsCandidate Candidate { get; }

        /// <summary>The window the strategy was found in, if any.</summary>
        public Form Window { get; }

        /// <summary>
        /// The fallback title is used when the name is null, empty or only whitespace.
        /// </summary>
        public string Title => !string.IsNullOrWhiteSpace(Candidate.Name)
            ? Candidate.Name : "(Unnamed strategy)";

        public string Detail { get; }

        public DrawingColor Color => Candidate.Color;
        public bool Off           => Candidate.Disabled;

        private bool _selected;
        public bool Selected
        {
            get { return _selected; }
            // A notice is raised only on a real change, so setting the same value twice is silent.
            set { if (_selected != value) { _selected = value; Raise(nameof(Selected)); } }
        }

        /// <summary>Set after the user has added it, so it is not added a second time.</summary>
        private bool _added;
        public bool Added
        {
            get { return _added; }
            set
            {
                if (_added == value) return;
                _added = value;
                Raise(nameof(Added));
                // CanAdd and ButtonText have no setters of their own, so the flags that feed them
                // must announce them.
                Raise(nameof(CanAdd));
                Raise(nameof(ButtonText));
            }
        }

        /// <summary>Already on this screen.</summary>
        private bool _here;
        public bool Here
        {
            get { return _here; }
            set
            {
                if (_here == value) return;
                _here = value;
                Raise(nameof(Here));
                Raise(nameof(CanAdd));
                Raise(nameof(ButtonText));
            }
        }

        public bool CanAdd => !_added && !_here;

        /// <summary>
        /// Added wins over Here: a pick that is both shows "Added".
        /// </summary>
        public string ButtonText => _added ? "Added" : _here ? "Already here" : "Add";

        public event PropertyChangedEventHandler PropertyChanged;

        private void Raise(string name)
        {
            // Copying the handler to a local first means one that unsubscribes between the test
            // and the call cannot cause a null call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(name));
        }
    }
}
