using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// What the add card asks of its Multi-Strategy window: the places strategies come from
    /// (clipboard, open windows, cloud) and adding the chosen ones.
    /// </summary>
    public interface IMsAddServices
    {
        /// <summary>
        /// The clipboard's text, or null when it holds none.
        /// </summary>
        string ClipboardText();

        List<MsOpenSource> OpenWindows();

        bool IsInBank(MsCandidate candidate);

        void ShowWindow(Form window);

        void Add(IList<MsCandidate> candidates);

        /// <summary>
        /// Reads a cloud link; done gets null when nothing was found.
        /// </summary>
        void FetchCloud(string link, Action<MsCloudResult> done);

        /// <summary>
        /// Lets the operator pick a cloud layout; done gets null when none was picked.
        /// </summary>
        void BrowseCloud(Action<MsCloudResult> done);
    }
}
