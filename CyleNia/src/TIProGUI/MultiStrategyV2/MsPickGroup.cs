using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>One alert window and the strategy pick or picks it offered.</summary>
    public sealed class MsPickGroup
    {
        public MsPickGroup(MsOpenSource source, IEnumerable<MsPick> picks)
        {
            Source = source;
            // Copied into a list so the picks are read once and keep a fixed order and count.
            Picks  = picks.ToList();
        }

        public MsOpenSource Source { get; }
        public List<MsPick> Picks  { get; }

        public string Title    => Source.Title;
        public string Detail   => Source.Kind + " · " + Source.Where;
        public bool   IsMulti  => Source.IsMultiStrategy;
        public bool   IsSingle => !Source.IsMultiStrategy;

        /// <summary>The only pick, when it is a single strategy window.</summary>
        public MsPick Only => Picks.Count > 0 ? Picks[0] : null;

        /// <summary>
        /// Counts only picks still addable, for example "Add all 2" when one of three is added or
        /// already here.
        /// </summary>
        public string AddAllText => "Add all " + Picks.Count(p => p.CanAdd);
        public Form Window => Source.Window;
    }
}
