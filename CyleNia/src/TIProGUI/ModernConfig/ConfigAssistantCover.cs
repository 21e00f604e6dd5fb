using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.AIAssistant;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernConfig
{
    // The configuration window's way of talking to the assistant.
    //
    // It shows above the configuration and leaves the configuration's own
    // tree of controls exactly as it found it, which is the whole of why
    // it is a panel rather than a new dialog: nothing in the old code had
    // to change for a second way of doing this to exist. Going back gives
    // the configuration back as it was, because a panel that is hidden
    // again is all that has happened to it.
    public sealed class ConfigAssistantCover : Panel, IConfigAssistantCover
    {
        private readonly AIAssistantPanel _chat;

        // What the card currently on offer would put in place.
        private string _proposedConfig;


        public event Action SetItUpMyself;
        public event Action<string> LinkClicked;

        // A setup was chosen in the conversation and has not been put in the
        // configuration yet.
        public event Action<string, string> ProposalReceived;

        // The card the person accepted, carried back so it can be applied
        // without asking the server again. Never raised with null.
        public event Action<string> ProposalAccepted;

        // The configuration window's one way in, with an engine switch and
        // no heading of its own. The switch is a text setting in the
        // assistant's own section; "web" picks the chat panel below, and
        // anything else the native assistant.
        public static IConfigAssistantCover Create(ConfigurationType type, Func<string> currentSetup,
            ModernPalette palette = null, System.Windows.Media.Color? accent = null)
        {
            var engine = "native";
            // A missing section or any error reading the settings leaves the engine at "native".
            try { engine = CyleNia.XML.XmlHelper.Text(
                CyleNia.XML.XmlHelper.Node(
                    CyleNia.XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "AI_ASSISTANT"),
                    "ENGINE"), "native"); } catch (Exception) { }
            // The web panel knows only two kinds, so anything that is not a top list,
            // MultiStrategy included, opens it as alerts.
            if (string.Equals(engine, "web", StringComparison.OrdinalIgnoreCase))
                return new ConfigAssistantCover(type == ConfigurationType.TopList ? "toplist" : "alerts");

            string face = null, hero = null;
            // If reading either value throws, both stay null and are handed on that way to
            // AssistantFaces.
            try { var section = CyleNia.XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "AI_ASSISTANT");
                face = CyleNia.XML.XmlHelper.Text(CyleNia.XML.XmlHelper.Node(section, "FACE"), "holly");
                hero = CyleNia.XML.XmlHelper.Text(CyleNia.XML.XmlHelper.Node(section, "HERO"), ""); }
            catch (Exception) { }
            // The web branch ignores currentSetup, palette and accent; only the native cover
            // receives them.
            return new NativeConfigAssistantCover(type, currentSetup, null, palette, accent,
                AssistantFaces.Parse(face), AssistantFaces.Chosen(hero),
                AssistantUserName.ForUser());
        }

        public Control Surface { get { return this; } }

        /// <summary>
        /// Hidden until a proposal or a problem is shown; the 196 here is replaced by CardHeightFor
        /// on every proposal.
        /// </summary>
        private readonly Panel _card = new Panel
        {
            Dock = DockStyle.Bottom, Height = 196, Visible = false,
            BackColor = CardFill, Padding = new Padding(16, 12, 16, 12)
        };
        private readonly Label _cardTitle = new Label
        {
            Dock = DockStyle.Top, Height = 24, ForeColor = Ink,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), AutoEllipsis = true
        };
        private readonly Label _cardNote = new Label
        {
            Dock = DockStyle.Top, Height = 20, ForeColor = Dim, Font = new Font("Segoe UI", 9f)
        };
        private readonly TextBox _cardBody = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
            BackColor = CardFill, ForeColor = Ink, Font = new Font("Segoe UI", 9.5f), TabStop = false
        };
        /// <summary>
        /// Hidden for problems, since there is nothing to accept then.
        /// </summary>
        private readonly Button _use = new Button
        {
            Text = "Use this setup", Width = 140, Dock = DockStyle.Right,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Accent, ForeColor = Color.FromArgb(0x05, 0x08, 0x0B),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
        };
        private readonly Button _keepAsking = new Button
        {
            Text = "Keep asking", Width = 120, Dock = DockStyle.Right,
            FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            BackColor = Color.FromArgb(0x16, 0x1D, 0x25), ForeColor = Ink
        };

        public ConfigAssistantCover(string kind)
        {
            Dock = DockStyle.Fill;
            Visible = false;
            BackColor = Color.Black;

            _chat = new AIAssistantPanel(ChatLaunch.ForConfiguration()) { Dock = DockStyle.Fill };
            _chat.ConfigLinkClicked += href => LinkClicked?.Invoke(href);
            _chat.ConfigProposed += (config, name) => ProposalReceived?.Invoke(config, name);

            var noun = kind == "toplist" ? "the top list" : "the alert window";

            // Nothing is applied from here: a link replaces the tile page
            // the configuration is showing, which it was going to fill in
            // field by field anyway. So the strip above the chat is a way
            // back to doing it by hand, not a pane for applying a setup out
            // of a conversation - and below it is said in so many words.
            var note = new Label
            {
                Text = "  ✦  Describe " + noun + " you want",
                Dock = DockStyle.Left, AutoSize = true,
                ForeColor = Ink, Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var caption = new Label
            {
                Text = "   Nothing changes until you choose a setup.",
                Dock = DockStyle.Fill,
                ForeColor = Dim, Font = new Font("Segoe UI", 9f),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var back = new Button
            {
                Text = "← Back to my configuration",
                Dock = DockStyle.Right, Width = 210,
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                ForeColor = Ink, BackColor = Color.FromArgb(0x16, 0x1D, 0x25)
            };
            back.FlatAppearance.BorderColor = Color.FromArgb(0x2A, 0x35, 0x40);
            back.Click += (s, e) => SetItUpMyself?.Invoke();
            var strip = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Chrome, Padding = new Padding(8, 7, 12, 7) };
            // Docked controls are laid out from the last one added, so back takes the right edge
            // first, then note the left, and caption fills what is left between them.
            strip.Controls.Add(caption);
            strip.Controls.Add(note);
            strip.Controls.Add(back);

            // Accepting the proposal from the card, or going on asking.
            _use.FlatAppearance.BorderSize = 0;
            _keepAsking.FlatAppearance.BorderColor = Color.FromArgb(0x2A, 0x35, 0x40);
            // The config is copied before HideCard clears it, so the event still receives it; a
            // press with nothing on offer raises nothing.
            _use.Click += (s, e) =>
            {
                var config = _proposedConfig;
                HideCard();
                if (config != null) ProposalAccepted?.Invoke(config);
            };
            _keepAsking.Click += (s, e) => HideCard();
            var cardActions = new Panel { Dock = DockStyle.Bottom, Height = 40,
                                          Padding = new Padding(0, 8, 0, 0) };
            // As with the strip, the last one added takes the edge first: the gutter sits
            // rightmost, then Use, then Keep asking.
            cardActions.Controls.Add(_keepAsking);
            cardActions.Controls.Add(_use);
            var gutter = new Panel { Dock = DockStyle.Right, Width = 8 };
            cardActions.Controls.Add(gutter);

            // Added fill-first so the title and note, added last, claim the top and the actions
            // the bottom before the body fills the middle.
            _card.Controls.Add(_cardBody);
            _card.Controls.Add(cardActions);
            _card.Controls.Add(_cardNote);
            _card.Controls.Add(_cardTitle);

            // The strip, added last, docks first along the top, the card along the bottom, and the
            // chat fills the space between.
            Controls.Add(_chat);
            Controls.Add(_card);
            Controls.Add(strip);
        }

        public void StartChat() { _chat.Start(); }

        // Proposed from the conversation. The summary and the setup that
        // would come with it.
        public void ShowProposal(string name, IReadOnlyList<SummarySection> sections, string config)
        {
            ShowProposal(name, ConfigSummary.Lines(sections), config);
        }

        public void ShowProposal(string name, IEnumerable<string> lines, string config)
        {
            // Stored before the card shows, so Use always accepts the setup now on screen and not
            // an earlier one.
            _proposedConfig = config;
            _cardTitle.Text = string.IsNullOrWhiteSpace(name) ? "A setup is ready" : name + " is ready";
            _cardNote.Text = "Nothing has changed yet. Your current setup stays until you use this one, and Undo brings it back.";
            var bullets = new List<string>(lines);
            _cardBody.Text = string.Join(Environment.NewLine, bullets);
            _card.Height = CardHeightFor(bullets.Count);
            _use.Visible = true;
            _card.Visible = true;
            // Brought to the front so the card is drawn over the chat rather than hidden behind
            // it.
            _card.BringToFront();
        }

        // The room a card's lines need beside its heading, caption, one gap
        // and its two buttons, held between what an empty reply and a long
        // one both deserve.
        public static int CardHeightFor(int lines)
        {
            // For example 2 lines give 154, and 0 lines give 118, which rises to the floor of 150;
            // past 8 lines the height stops at the 270 ceiling and the body scrolls.
            return Math.Max(150, Math.Min(270, 118 + 18 * lines));
        }

        public void ShowProblem(string text)
        {
            // Cleared so a stale proposal cannot be accepted while a problem is on screen.
            _proposedConfig = null;
            _cardTitle.Text = "That setup could not be used";
            _cardNote.Text = "Your current setup is untouched.";
            _cardBody.Text = text;
            _use.Visible = false;
            _card.Visible = true;
            _card.BringToFront();
        }

        private void HideCard()
        {
            _card.Visible = false;
            _proposedConfig = null;
        }

        public bool CardShowing { get { return _card.Visible; } }

        private static readonly Color Ink = Color.FromArgb(0xE6, 0xED, 0xF3);
        private static readonly Color Dim = Color.FromArgb(0x8A, 0x97, 0xA6);
        private static readonly Color Chrome = Color.FromArgb(0x05, 0x08, 0x0B);
        private static readonly Color CardFill = Color.FromArgb(0x0E, 0x14, 0x1B);
        private static readonly Color Accent = Color.FromArgb(0x4E, 0xC9, 0xB0);
    }
}
