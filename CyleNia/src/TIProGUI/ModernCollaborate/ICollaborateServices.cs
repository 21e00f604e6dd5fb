using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// What the Collaborate card stands on: reading a configuration, short links, posting,
    /// the private-list warning and the clipboard.
    /// </summary>
    public interface ICollaborateServices
    {
        /// <summary>Reads a configuration; done is called back on the caller's thread.</summary>
        void Read(CollaborateRequest request, string config, Action<CollaborateReading> done);

        string ShortAddress(string link);

        string Hashtags();

        PostOutcome Post(string post, Control host);

        string PrivateListWarning();

        string ClipboardText();

        bool SetClipboardText(string text);
    }

    /// <summary>Saving the window a Collaborate card was opened from to the cloud.</summary>
    public interface ICloudSaveServices
    {
        /// <summary>Why the window cannot be saved, or null when it can.</summary>
        string Unavailable(CollaborateRequest request);

        /// <summary>Saves it; done is called back on the caller's thread.</summary>
        void Save(CollaborateRequest request, string title, string description, Action<CloudSaveOutcome> done);
    }

    /// <summary>
    /// A strategy that can be added to an open Multi-Strategy window, or to a new one.
    /// </summary>
    public interface IAddToMultiStrategy
    {
        string StrategyName { get; }

        /// <summary>The windows it can go to.</summary>
        IList<AddToTarget> Targets();

        /// <summary>Adds it to one of them and says what happened.</summary>
        string Put(AddToTarget target);

        /// <summary>Opens a new window with it and says what happened.</summary>
        string OpenNew();
    }
}
