using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    /// <summary>
    /// An open window Idea Surfing can take symbols from.
    /// </summary>
    public interface ISurfSource
    {
        /// <summary>
        /// Identifies the window across scans: its type and title.
        /// </summary>
        string Key { get; }

        string Title { get; }

        /// <summary>
        /// What the operator calls this kind of window, e.g. "Price Alerts".
        /// </summary>
        string Kind { get; }

        Form Window { get; }

        /// <summary>
        /// The object behind the window that the surfer compares to tell sources apart.
        /// </summary>
        object Identity { get; }

        bool IsShowing { get; }

        /// <summary>
        /// The first rows of the window, at most count, best first.
        /// </summary>
        IReadOnlyList<SurfPick> Top(int count);

        /// <summary>
        /// Marks the surfed row in the window.
        /// </summary>
        void Show(SurfPick pick);

        /// <summary>
        /// Takes the surfed mark away.
        /// </summary>
        void Clear();
    }
}
