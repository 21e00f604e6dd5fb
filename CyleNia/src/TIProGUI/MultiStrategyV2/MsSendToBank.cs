using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// Turning the strategies a current window holds into candidates, and from
    /// there into an open Multi-Strategy window - the other direction from the
    /// one they are usually imported in.
    /// </summary>
    public static class MsSendToBank
    {
        /// <summary>
        /// Opens a new Multi-Strategy window carrying <c>candidates</c>. Set by
        /// the host; null until it is.
        /// </summary>
        public static Func<IList<MsCandidate>, MultiStrategyWindowV2> OpenNewWindow { get; set; }

        /// <summary>One strategy, ready to be handed to another window. Its name
        /// is the config's own, or <paramref name="title"/> where the config has
        /// none. Pure.</summary>
        public static MsCandidate CandidateFor(string config, string title,
            OddsMakerConfiguration.OddsMakerConfigMemento oddsMaker,
            string source = "Alert Window v2")
        {
            // Columns are stripped before the name is read, and taken separately from the full
            // config below.
            string plain = MsStrategyConfig.StripColumns(config);
            string name = MsStrategyConfig.NameOf(plain);
            return new MsCandidate
            {
                Config = plain,
                Name = name.Length == 0 ? (title ?? "") : name,
                Columns = MsStrategyConfig.ColumnsOf(config),
                OddsMaker = oddsMaker,
                Source = source
            };
        }

        /// <summary>What the Send menu should do, given how many Multi-Strategy
        /// windows are open right now. Pure.</summary>
        public static MsSendChoice Decide(int openWindows)
        {
            // Any count other than 0 or 1, negative included, makes the user choose.
            switch (openWindows)
            {
                case 1: return MsSendChoice.AddToOnly;
                case 0: return MsSendChoice.OpenNew;
                default: return MsSendChoice.Choose;
            }
        }

        /// <summary>Every open Multi-Strategy window that a strategy can be put
        /// into, ordered by title.</summary>
        public static List<MsSendTarget> Targets(MsCandidate candidate)
        {
            return MsOpenWindows.AllForms()
                .OfType<MultiStrategyWindowV2>()
                .Where(w => !w.IsDisposed)
                .Select(w => new MsSendTarget
                {
                    Window = w,
                    Title = w.BaseWindowName,
                    Where = MsOpenWindows.WhereIs(w),
                    Count = w.Strategies.Count,
                    AlreadyThere = MsOpenWindows.IsIn(candidate, w.Strategies)
                })
                .OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>Shows the target window and puts the strategy into it,
        /// unless it is already there. Returns what happened, for a status
        /// line.</summary>
        public static string Put(MsSendTarget target, MsCandidate candidate)
        {
            MsOpenWindows.Show(target.Window);
            // Shows the window even when nothing is added, so the user sees where the strategy
            // already is.
            if (target.AlreadyThere) return candidate.Name + " is already in " + target.Title;
            target.Window.AddCandidates(new[] { candidate });
            return "Added " + candidate.Name + " to " + target.Title;
        }
    }

    /// <summary>One Multi-Strategy window the Send menu can put a strategy into.</summary>
    public sealed class MsSendTarget
    {
        public MultiStrategyWindowV2 Window { get; set; }
        public string Title { get; set; } = "";
        public string Where { get; set; } = "Floating";
        public int Count { get; set; }
        public bool AlreadyThere { get; set; }

        /// <summary>The "3 strategies · Floating" the card lists it by. Pure.</summary>
        public string Detail
        {
            get { return Where + " · " + (Count == 1 ? "1 strategy" : Count + " strategies"); }
        }

        /// <summary>A strategy the window already holds cannot be put in twice. Pure.</summary>
        public bool CanAdd
        {
            get { return !AlreadyThere; }
        }

        public string ButtonText
        {
            get { return AlreadyThere ? "Already there" : "Add"; }
        }
    }

    /// <summary>Offers a strategy to the open Multi-Strategy windows, or to a
    /// new one.</summary>
    public sealed class MsAddOffer : CyleNia.TIProGUI.ModernCollaborate.IAddToMultiStrategy
    {
        private readonly MsCandidate _candidate;

        public MsAddOffer(MsCandidate candidate)
        {
            _candidate = candidate;
        }

        public string StrategyName
        {
            get { return _candidate.Name; }
        }

        public System.Collections.Generic.IList<ModernCollaborate.AddToTarget> Targets()
        {
            return MsSendToBank.Targets(_candidate).Select(t => new ModernCollaborate.AddToTarget
            {
                Title = t.Title,
                Detail = t.Detail,
                CanAdd = t.CanAdd,
                Tag = t
            }).ToList();
        }

        public string Put(ModernCollaborate.AddToTarget target)
        {
            // Tag is always the MsSendTarget set by Targets above; a target built elsewhere would
            // fail this cast.
            return MsSendToBank.Put((MsSendTarget)target.Tag, _candidate);
        }

        public string OpenNew()
        {
            // OpenNewWindow stays null until the host sets it, so the message is returned instead
            // of calling it.
            if (MsSendToBank.OpenNewWindow == null) return "Open a Multi-Strategy window from File > New first.";
            MsSendToBank.OpenNewWindow(new[] { _candidate });
            return "Opened a new Multi-Strategy window with " + _candidate.Name;
        }
    }
}
