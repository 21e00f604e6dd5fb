using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// The basic chat view presented as an <see cref="IAssistantFace"/>: every member forwards to the view.
    /// </summary>
    public sealed class BasicAssistantFace : IAssistantFace
    {
        public BasicAssistantFace(AssistantChatView view) { View = view; }
        public AssistantChatView View { get; }
        /// <summary>
        /// Events forward add and remove straight to the view, so the handlers live on the view and
        /// are released with it.
        /// </summary>
        public event Action BackRequested { add { View.BackRequested += value; } remove { View.BackRequested -= value; } }
        public event Action<AssistantSetup> SetupReady { add { View.SetupReady += value; } remove { View.SetupReady -= value; } }
        public event Action<AssistantSetup> SetupActivated { add { View.SetupActivated += value; } remove { View.SetupActivated -= value; } }
        public event Action<string> ProposalAccepted { add { View.ProposalAccepted += value; } remove { View.ProposalAccepted -= value; } }
        public event Action ColorsChanged { add { View.ColorsChanged += value; } remove { View.ColorsChanged -= value; } }
        public System.Windows.UIElement Element { get { return View; } }
        public bool ProposalShowing { get { return View.ProposalShowing; } }
        public System.Drawing.Color BackgroundColor { get { return View.BackgroundColor; } }
        /// <summary>
        /// Has no effect for the basic view.
        /// </summary>
        public void SetShown(bool shown) { }
        public void FocusInput() { View.FocusInput(); }
        public void ShowProposal(string name, IReadOnlyList<SummarySection> sections, string config) { View.ShowProposal(name, sections, config); }
        public void ShowProblem(string text) { View.ShowProblem(text); }
        public void SetOwnTheme(ModernPalette palette, Color? accent) { View.SetOwnTheme(palette, accent); }
        public void SetFirstName(string firstName) { View.SetFirstName(firstName); }
        public bool CanOpenSetups { get { return View.CanOpenSetups; } set { View.CanOpenSetups = value; } }
        public void ShowToast(string text) { View.ShowToast(text); }
        /// <summary>
        /// Has no effect for the basic view.
        /// </summary>
        public void NoteWindowOpened(AssistantMessage message, AssistantSetup setup) { }
        public void Dispose() { View.Dispose(); }
    }

    /// <summary>
    /// Choosing and creating a face from settings.
    /// </summary>
    public static class AssistantFaces
    {
        /// <summary>The first-run default: Holly. An unrecognized setting value reads as this too -
        /// never an empty window.</summary>
        public const AssistantFace Default = AssistantFace.Holly;

        /// <summary>The default hero: the Video Hero.</summary>
        public const HollyHeroKind DefaultHero = HollyHeroKind.Video;

        public static AssistantFace Parse(string text)
        {
            var id = (text ?? "").Trim();
            // Trimmed and case-insensitive; null, empty and unknown values all give Holly.
            if (string.Equals(id, "basic", StringComparison.OrdinalIgnoreCase)) return AssistantFace.Basic;
            if (string.Equals(id, "holly", StringComparison.OrdinalIgnoreCase)) return AssistantFace.Holly;
            return AssistantFace.Holly;
        }

        /// <summary>Only blonde picks another hero; every other value reads as <see cref="DefaultHero"/>.</summary>
        public static HollyHeroKind ParseHero(string text)
        {
            var id = (text ?? "").Trim();
            if (string.Equals(id, "blonde", StringComparison.OrdinalIgnoreCase)) return HollyHeroKind.Blonde;
            // Brunette and video both select the Video hero.
            if (string.Equals(id, "brunette", StringComparison.OrdinalIgnoreCase)) return HollyHeroKind.Video;
            if (string.Equals(id, "video", StringComparison.OrdinalIgnoreCase)) return HollyHeroKind.Video;
            return DefaultHero;
        }

        /// <summary>Holly builds the Holly chat view; any other face, the original simple chat.</summary>
        public static IAssistantFace Create(AssistantFace face, AssistantController controller,
            string firstName, HollyHeroKind hero = HollyHeroKind.Video)
        {
            if (face == AssistantFace.Holly)
                return new HollyChatView(controller, firstName, hero);
            // Every face other than Holly gets the basic view.
            return new BasicAssistantFace(new AssistantChatView(controller, firstName));
        }

        /// <summary>The FACE setting under AI_ASSISTANT; anything unrecognized is the default.</summary>
        public static AssistantFace FromSettings()
        {
            string text = null;
            try
            {
                // The default is "holly" when FACE is absent. A settings failure leaves the text
                // null, which also reads as Holly.
                text = XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings,
                    "AI_ASSISTANT"), "FACE"), "holly");
            }
            catch (Exception) { }
            return Parse(text);
        }

        /// <summary>The shared engagement store's remembered pick when present, else the HERO setting.</summary>
        public static HollyHeroKind Chosen(string heroSetting)
        {
            HollyHeroKind? shared = null;
            // A failing store counts as having no remembered pick.
            try { shared = EngagementStore.Shared.Hero; } catch (Exception) { }
            // The remembered pick wins over the setting: with the store set to Blonde, a HERO of
            // "video" still gives Blonde.
            return shared ?? ParseHero(heroSetting);
        }

        /// <summary>The raw HERO setting, for a window Create.</summary>
        public static string HeroSetting()
        {
            try
            {
                // The default is empty when HERO is absent, which ParseHero reads as Video.
                return XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings,
                    "AI_ASSISTANT"), "HERO"), "");
            }
            catch (Exception) { return ""; }
        }
    }
}
