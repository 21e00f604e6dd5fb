using System;
using System.Collections.Generic;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// What a window hosting the assistant needs from its face, the basic chat view or Holly's.
    /// </summary>
    public interface IAssistantFace : IDisposable
    {
        event Action BackRequested;
        event Action<AssistantSetup> SetupReady;
        event Action<AssistantSetup> SetupActivated;
        event Action<string> ProposalAccepted;
        event Action ColorsChanged;

        /// <summary>The view to put in the window.</summary>
        System.Windows.UIElement Element { get; }

        bool ProposalShowing { get; }

        /// <summary>The face's background, for the host's own frame.</summary>
        System.Drawing.Color BackgroundColor { get; }

        /// <summary>Whether answers may open the setups they describe.</summary>
        bool CanOpenSetups { get; set; }

        /// <summary>Tells the face whether its window is showing.</summary>
        void SetShown(bool shown);

        void FocusInput();

        void ShowProposal(string name, IReadOnlyList<SummarySection> sections, string config);

        void ShowProblem(string text);

        void SetOwnTheme(ModernPalette palette, Color? accent);

        void SetFirstName(string firstName);

        void ShowToast(string text);

        /// <summary>Tells the face a window was opened from one of its answers.</summary>
        void NoteWindowOpened(AssistantMessage message, AssistantSetup setup);
    }
}
