using System;
using System.Windows.Media;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The vector scenes of an alert icon, in a wide and a square variant, with the
    /// state of bringing each of them.
    /// </summary>
    public sealed class VectorIcons
    {
        public AlertIconKind Kind { get; }
        public string Code { get; }

        /// <summary>The wide scene; null if it is not available.</summary>
        public ImageSource Wide { get; internal set; }

        /// <summary>The square scene; null until it has been brought.</summary>
        public ImageSource Square { get; internal set; }

        /// <summary>Raised when a scene arrives.</summary>
        public event Action Changed;

        /// <summary>
        /// Each variant keeps its own state, so trouble bringing one does not mark the other.
        /// </summary>
        internal readonly Variant WideState = new Variant();
        internal readonly Variant SquareState = new Variant();

        internal VectorIcons(AlertIconKind kind, string code)
        {
            Kind = kind;
            Code = code;
        }

        internal void Raise()
        {
            // Copying to a local means a handler removed after the null check cannot make the call
            // fail.
            var changed = Changed;
            if (changed != null)
            {
                changed();
            }
        }

        internal sealed class Variant
        {
            public bool Asked;
            public bool Busy;
            /// <summary>Known not to be available.</summary>
            public bool None;
            /// <summary>How many attempts to bring the scene have failed.</summary>
            public int Failures;
        }
    }
}
