using System.Collections.Generic;

namespace CyleNia.TIProGUI.SaveToCloudV2
{
    /// <summary>
    /// Everything Save to Cloud learns from and does to the rest of the program.
    /// </summary>
    public interface ISaveCloudWorld
    {
        /// <summary>
        /// Open windows that may be offered for saving.
        /// </summary>
        IList<SaveWindowInfo> Windows();

        /// <summary>
        /// Builds the saved layout from the chosen windows; includeSpecial adds the special entries
        /// too.
        /// </summary>
        SaveLayoutResult BuildLayout(IList<object> windows, bool includeSpecial);

        /// <summary>Why the cloud cannot take a save, or null when it can.</summary>
        string Unavailable();

        bool FillScreenOffered { get; }

        /// <summary>
        /// Whether all given windows sit on a single screen.
        /// </summary>
        bool OnOneScreen(IList<object> windows);

        /// <summary>
        /// Sends the request fields and calls done with the raw reply bytes.
        /// </summary>
        void Send(Dictionary<string, byte[]> message, System.Action<byte[]> done);

        /// <summary>Puts text on the clipboard.</summary>
        bool SetClipboardText(string text);

        /// <summary>
        /// Warning text for layouts that refer to private symbol lists.
        /// </summary>
        string PrivateListWarning();

        void ShowClassicShare(string link, bool showPrivateListWarning);

        void Log(string line);
    }
}
