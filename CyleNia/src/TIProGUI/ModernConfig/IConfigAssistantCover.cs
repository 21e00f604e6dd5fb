using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The "ask" cover over a config dialog: a chat with the assistant that proposes a setup.
    /// Made by ConfigAssistantCover.Create, browser or native.
    /// </summary>
    public interface IConfigAssistantCover : IDisposable
    {
        /// <summary>The user chose to set the window up by hand.</summary>
        event Action SetItUpMyself;

        event Action<string> LinkClicked;

        /// <summary>A proposed setup arrived: its name and config.</summary>
        event Action<string, string> ProposalReceived;

        /// <summary>The user took the proposal: its config.</summary>
        event Action<string> ProposalAccepted;

        /// <summary>The control to lay over the dialog.</summary>
        Control Surface { get; }

        /// <summary>Whether the proposal card is showing.</summary>
        bool CardShowing { get; }

        void StartChat();

        void ShowProposal(string name, IReadOnlyList<SummarySection> sections, string config);

        void ShowProblem(string text);
    }
}
