using System;
using System.Collections.Generic;
using System.Xml;

namespace CyleNia.TIProGUI.LoadFromCloudV2
{
    /// <summary>
    /// What the Load from Cloud window stands on: the talk to the server, the restore of a
    /// layout, the opening of a pasted link, the clipboard and the log.
    /// </summary>
    public interface ICloudWorld
    {
        /// <summary>Sends a message; the answer's body is handed back on the caller's thread.</summary>
        void Send(Dictionary<string, byte[]> message, Action<byte[]> done);

        void Restore(XmlDocument layout, bool clearPrevious, bool fillScreen);

        void OpenCollaborate(CollaborateTarget target, string configuration);

        string ClipboardText();

        bool SetClipboardText(string text);

        void Log(string line);
    }

    /// <summary>
    /// A cloud world that can open what it loads as v2 windows.
    /// </summary>
    public interface ICloudWorldConverts
    {
        /// <summary>Whether everything is opened as v2 windows, whatever the window asks.</summary>
        bool ConvertsAlways { get; }

        void Restore(XmlDocument layout, bool clearPrevious, bool fillScreen, bool asV2);

        void OpenCollaborate(CollaborateTarget target, string configuration, bool asV2);
    }
}
