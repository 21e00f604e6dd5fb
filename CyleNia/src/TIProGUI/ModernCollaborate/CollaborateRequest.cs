/*
 * A plain property bag: every member is settable and nothing is checked, so callers must fill in
 * whatever the services they call will read.
 */
using System.Windows.Forms;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.ModernCollaborate
{
    /// <summary>
    /// What the dialog is asked to share, and the services it works with.
    /// </summary>
    public sealed class CollaborateRequest
    {
        public ConfigurationType Type { get; set; }

        /// <summary>
        /// CollaborateServices.Read passes this and Type on to the reader, but it takes the
        /// configuration from its own argument rather than from Config.
        /// </summary>
        public IConnectionMaster Connection { get; set; }

        public Control Host { get; set; }

        public string Name { get; set; }

        public string Config { get; set; }

        public string LinkPrefix { get; set; }

        public bool UsesPrivateList { get; set; }

        public bool ForBank { get; set; }

        public ICollaborateServices Services { get; set; }

        public bool AllowCloud { get; set; }

        public CollaborateTab StartOn { get; set; }

        public IAddToMultiStrategy AddToMulti { get; set; }

        public ICloudSaveServices Cloud { get; set; }
    }
}
