using System;
using System.Xml;

namespace CyleNia.TIProGUI.LayoutConversion
{
    // The "Open classic windows as v2 windows" option, and the glue around the
    // conversion of a layout that is being opened.
    public static class LayoutV2Option
    {
        // Where a diagnostic line goes.
        public static Action<string> LogSink = SupportUploadLogger.Log;

        private static void Log(string line)
        {
            // The sink is read once into a local so a change to LogSink between the null test and
            // the call cannot leave a null to call.
            var sink = LogSink;
            if (sink != null) sink(line);
        }

        public static bool Enabled
        {
            get { return GuiEnvironment.OpenClassicWindowsAsV2; }
        }

        // The saved value once the default has been applied; before that the
        // default (true) is applied and returned.
        public static bool StartUpSetting(bool saved, ref bool defaultApplied)
        {
            // Once defaultApplied is set, the saved value is used as it stands, so a user who
            // turned the option off keeps it off.
            if (defaultApplied) return saved;
            defaultApplied = true;
            return true;
        }

        // The report from the last conversion; null when the last call to
        // Prepare converted nothing.
        public static LayoutConversionReport LastReport { get; private set; }

        // Raised for a report that asks for a card, when the caller wants one.
        public static event Action<LayoutConversionReport> Converted;

        // True when the v2 welcome is on; otherwise no answer, so the program
        // wide option decides.
        public static bool? ForServerDefaultLayout(bool v2Welcome)
        {
            if (!v2Welcome) return null;
            return true;
        }

        // Converts one layout. Null when there is nothing to convert.
        //
        // asV2: the answer for this load; left out, the program wide option decides.
        // card: whether to raise Converted when the conversion found work.
        public static LayoutConversionReport Prepare(XmlNode layout, string origin, bool? asV2 = null,
            bool card = true)
        {
            // Cleared before the early return so a load that converts nothing does not leave the
            // previous load's report behind.
            LastReport = null;
            if (!(asV2 ?? Enabled) || layout == null) return null;

            var report = LayoutV2Converter.Convert(layout, origin);
            // True only when the caller answered for this load; a load that falls back on the
            // program wide option reads as false, which picks the card's wording.
            report.ChosenForThisLoad = asV2 ?? false;
            LastReport = report;

            // A failing log line must not stop the load, so each failure is swallowed here.
            try
            {
                foreach (var line in report.ToLines())
                    Log("LayoutV2 - " + line);
            }
            catch (Exception) { }

            try
            {
                // Copied to a local so that a handler removed meanwhile cannot make the raise
                // throw.
                var converted = Converted;
                if (converted != null && card && report.NeedsCard) converted(report);
            }
            catch (Exception e)
            {
                // The card is a report; the layout has to open either way.
                try { Log("LayoutV2 - the report could not be shown: " + e.GetType().Name + ": " + e.Message); }
                catch (Exception) { }
            }
            // The report is returned whether or not the card was raised or failed.
            return report;
        }
    }
}
