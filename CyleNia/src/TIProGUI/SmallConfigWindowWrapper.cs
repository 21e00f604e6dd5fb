/*
 * Chooses between SmallConfigWindow and the traditional configuration window. Requests needing
 * options the small window lacks go straight to the traditional wrapper. Otherwise the small
 * dialog is shown modally and its result is mapped: OK takes its strategy, Retry opens the
 * traditional window seeded with the small window's config string, and anything else gives null.
 */
using System.Windows.Forms;


using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;


namespace CyleNia.TIProGUI
{
    public class SmallConfigWindowWrapper : ConfigWindowWrapper
    {
            public SmallConfigWindowWrapper(ConfigurationType configurationType, IConnectionMaster connectionMaster)
            : base(configurationType, connectionMaster)
        {

        }
        /// <summary>
        /// Static creator that returns the new wrapper as the base ConfigWindowWrapper type.
        /// </summary>
        public static ConfigWindowWrapper Factory(ConfigurationType configurationType, IConnectionMaster connectionMaster)
        {
            return new SmallConfigWindowWrapper(configurationType, connectionMaster);
        }

        /// <summary>
        /// Any of these settings needs the traditional window.
        /// </summary>
        private bool NeedAdvanced()
        {
            return OnlyShowColumns ||
                SortBy != null ||
                InitialFilter != null ||
                IsSingleStock;
        }

        public override void ShowIt()
        {
            if (NeedAdvanced())
            {
                // The small config window can't do these options.  Go
                // to the more complex config window.
                TraditionalConfigWindowWrapper traditional = new TraditionalConfigWindowWrapper(this);
                traditional.ShowIt();
                Strategy = traditional.Strategy;
                return;
            }
            using (SmallConfigWindow window = new SmallConfigWindow(this))
            {
                // Copied before ShowDialog so they are in place when the load callback builds the
                // tree and picks the first tab.
                window.isDefaultStrategy = IsDefaultStrategy;
                window.RaceConfigMode = RaceConfigMode;
                window.ShowDialog();
                if (window.DialogResult == DialogResult.OK)
                {
                    Strategy = window.Strategy;
                }
                else if (window.DialogResult == DialogResult.Retry)
                {
                    // The user pressed a button to go to the big config window.
                    TraditionalConfigWindowWrapper traditional = new TraditionalConfigWindowWrapper(this);
                    // The small window's choices become the traditional window's starting
                    // configuration; the guard skips this when Strategy is null.
                    if (window.Strategy != null)
                        traditional.InitialConfig = window.Strategy.MakeConfigString();
                    traditional.ShowIt();
                    Strategy = traditional.Strategy;
                }
                else
                {   // This is really Cancel but only "none" and "OK" and "Retry" are the only other options.
                    Strategy = null;
                }
            }
        }
    }
}
