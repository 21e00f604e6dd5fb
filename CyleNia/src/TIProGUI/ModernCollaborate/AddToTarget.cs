using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// One thing the panel can be added to.
    /// </summary>
    public sealed class AddToTarget
    {
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        /// <summary>
        /// The label follows CanAdd, so it does not need to be set separately.
        /// </summary>
        public string ButtonText { get { return (CanAdd) ? "Add" : "Already there"; } }
        public bool CanAdd { get; set; } = true;

        /// <summary>
        /// What this target is, to whatever adds to it.
        /// </summary>
        public object Tag { get; set; }
    }
}
