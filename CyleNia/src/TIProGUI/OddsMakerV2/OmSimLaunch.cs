using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public sealed class OmSimLaunchResult
    {
        public bool Added, Started;
        public string Message = "";
    }

    /// <summary>
    /// One account a trade can be sent to.
    /// </summary>
    public sealed class OmSimAccount
    {
        public string Name = "";
        public bool IsDefault;
    }

    /// <summary>What the accounts dialog needs.</summary>
    public sealed class OmSimAccounts
    {
        public List<OmSimAccount> Accounts = new List<OmSimAccount>();
        public string Error;

        public OmSimAccount Default
        {
            get
            {
                foreach (var a in Accounts)
                    if (a.IsDefault)
                        return a;
                // With none marked, the first account stands in, and null only when there are
                // none.
                return Accounts.Count > 0 ? Accounts[0] : null;
            }
        }

        /// <summary>With one account there is nothing to ask.</summary>
        public bool NeedsChoice
        {
            // An error means there is no list to choose from, whatever the count.
            get { return Error == null && Accounts.Count > 1; }
        }
    }

    /// <summary>
    /// What the simulator needs to run this scan as it was run here, and the one place that knows how to
    /// take the settings this window has now and make an Alert Manager item of them.
    /// </summary>
    public sealed class OmSimLaunch
    {
        /// <summary>The alert window's config string.</summary>
        public string AlertConfig = "";
        public string Name = "";
        public OmSetup Setup = new OmSetup();

        /// <summary>How the position is sized: <see cref="SizeValue"/> is dollars when sized by dollars, otherwise a number of shares.</summary>
        public bool SizeByDollars;
        public int SizeValue = 100;

        /// <summary>
        /// Which account the trades are sent to.
        /// </summary>
        public string AccountName = "";

        public Action<OmSimLaunchResult> Done;

        public static OmSimLaunch From(string alertConfig, string name, OmSetup setup, OmSizing sizing)
        {
            return new OmSimLaunch
            {
                AlertConfig = alertConfig ?? "",
                Name = name ?? "",
                Setup = (setup ?? new OmSetup()).Clone(),
                SizeByDollars = sizing != null && sizing.Type == PositionSizingType.Dollars,
                SizeValue = sizing == null ? 100 : System.Math.Max(1, sizing.Value),
            };
        }

        /// <summary>
        /// What this scan becomes: an alert window in a LAYOUT node, carrying the memento of the setup.
        /// </summary>
        public XmlNode ToCloudItem()
        {
            var document = new XmlDocument();
            var item = document.AppendChild(document.CreateElement("ITEM"));
            var layout = XmlHelper.NewNode(item, "LAYOUT");
            var window = XmlHelper.NewNode(layout, "WINDOW");
            XmlHelper.SetProperty(window, "FORM_TYPE", "ALERT_WINDOW");
            // The setup's memento is saved inside the same WINDOW node as the config, so both
            // travel as one item.
            XmlHelper.SetProperty(window, "CONFIG", AlertConfig ?? "");
            Setup.ToMemento().Save(window);
            return item;
        }

        /// <summary>
        /// The parts of the setup the rule cannot carry, in words.
        /// </summary>
        public static List<string> NotCarried(OmSetup setup)
        {
            var not = new List<string>();
            if (setup == null)
                return not;
            // The wiggle counts as lost only when a stop is in use at all.
            if (setup.UseStop && setup.Wiggle)
                not.Add("the wiggle on the stop (the stop is used without it)");
            if (setup.Advanced == OmAdvancedExit.TrailingBars)
                not.Add("the trailing stop in bars");
            if (setup.Advanced == OmAdvancedExit.ExitAlert)
                not.Add("the exit alert");
            return not;
        }

        public string SizeWords()
        {
            return SizeByDollars
                ? ("$" + SizeValue.ToString("N0", CultureInfo.CurrentCulture) + " a trade")
                : SizeValue.ToString("N0", CultureInfo.CurrentCulture) + (SizeValue == 1 ? " share" : " shares") + " a trade";
        }
    }
}
