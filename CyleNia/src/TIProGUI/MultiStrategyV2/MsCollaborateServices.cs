/*
 * Reads collaborate links for the strategy bank and passes every other collaborate service call to
 * an inner implementation. Read parses the link and chooses among four outcomes. A cloud link
 * fails with a message, and a link with no strategies is marked as not looking right. A single
 * strategy with a connection goes to the inner reader as an ordinary alert config with the link's
 * columns folded in. Anything else is summarized locally by Describe as a list of strategy names
 * with their notes.
 */
using System;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernCollaborate;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>The collaborate window's services for the multi-strategy v2 screens.
    /// The bank shares whole bank links as well as single strategy links, so reading
    /// a link with several strategies describes the whole bank.</summary>
    public sealed class MsCollaborateServices : ICollaborateServices
    {
        /// <summary>
        /// Without a supplied inner service, a new CollaborateServices is used.
        /// </summary>
        private readonly ICollaborateServices _inner;

        public MsCollaborateServices(ICollaborateServices inner = null)
        {
            _inner = inner ?? new CollaborateServices();
        }

        // ---- reading ------------------------------------------------------

        public void Read(CollaborateRequest request, string config, Action<CollaborateReading> done)
        {
            var contents = MsLink.Parse(config);
            if (contents.Kind == MsLinkKind.Cloud)
            {
                // A cloud link holds whole windows; it is added from the Cloud tab.
                done(CollaborateReading.Failure("That is a cloud link, which holds whole windows. Use Add strategy, on its Cloud tab"));
                return;
            }
            if (contents.Strategies.Count == 0)
            {
                // Nothing else is filled in; the reading only says the link does not look right.
                done(new CollaborateReading { LooksRight = false });
                return;
            }
            // A single strategy without a connection falls through to Describe like a
            // multi-strategy link.
            if (contents.Strategies.Count == 1 && request.Connection != null)
            {
                // A single strategy link is the classic sender link, so what it
                // describes is the ordinary summary.
                var candidate = contents.Strategies[0];
                // A new request of type Alert is built, carrying over only the connection, host,
                // name and link prefix from the caller's request.
                _inner.Read(new CollaborateRequest
                {
                    Type       = ConfigurationType.Alert,
                    Connection = request.Connection,
                    Host       = request.Host,
                    Name       = request.Name,
                    LinkPrefix = request.LinkPrefix,
                },
                MsStrategyConfig.WithColumns(candidate.Config, contents.Columns),
                done);
                return;
            }
            // This is reached by links with two or more strategies, or with one strategy but no
            // connection.
            done(Describe(contents));
        }

        public static CollaborateReading Describe(MsLinkContents contents)
        {
            // Describe is public and static, so it can be called with zero strategies; it then
            // gives "0 strategies" and LooksRight false.
            int count = contents.Strategies.Count;
            var list = new SummarySection { Heading = "Strategies" };
            foreach (var candidate in contents.Strategies)
            {
                var notes = new System.Collections.Generic.List<string>();
                // Each strategy's detail joins "off" when it is disabled with its palette name in
                // lower case; empty colors and those the palette names "Custom" add nothing. A
                // disabled strategy with no color gets just "off".
                if (candidate.Disabled) notes.Add("off");
                if (!candidate.Color.IsEmpty && MsPalette.NameOf(candidate.Color) != "Custom")
                    notes.Add(MsPalette.NameOf(candidate.Color).ToLowerInvariant());
                list.Items.Add(new SummaryItem
                {
                    Title  = string.IsNullOrWhiteSpace(candidate.Name) ? "(Unnamed strategy)" : candidate.Name,
                    Detail = notes.Count == 0 ? null : string.Join(" · ", notes),
                });
            }
            // One strategy gives its own name and "1 strategy", even if that name is blank; three
            // give "3 strategies" for both fields.
            return new CollaborateReading
            {
                Name           = count == 1 ? contents.Strategies[0].Name : count + " strategies",
                CountsOverride = count == 1 ? "1 strategy" : count + " strategies",
                Sections       = new System.Collections.Generic.List<SummarySection> { list },
                LooksRight     = count > 0,
            };
        }

        // ---- everything else passes straight through ----------------------

        public string ShortAddress(string link) => _inner.ShortAddress(link);
        public string Hashtags()                => _inner.Hashtags();
        public PostOutcome Post(string post, System.Windows.Forms.Control host) => _inner.Post(post, host);
        public string PrivateListWarning()      => _inner.PrivateListWarning();
        public string ClipboardText()           => _inner.ClipboardText();
        public bool SetClipboardText(string text) => _inner.SetClipboardText(text);
    }
}
