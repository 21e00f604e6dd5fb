using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// The Example tab of a filter that is best told in words: a few sentences that say what the
    /// min and max typed in mean, rewritten as they change.
    /// </summary>
    [ToolboxItem(false)]
    public abstract class ConfigDemoExplained : UserControl, IChild
    {
        private readonly IContainer _container;
        private readonly Label _text;

        protected ConfigDemoExplained(IContainer container)
        {
            _container = container;
            _text = new Label { Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(8), Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.2f) };
            Controls.Add(_text);
            container.MinTextBox.TextChanged += delegate { Explain(); };
            container.MaxTextBox.TextChanged += delegate { Explain(); };
            Load += delegate { Explain(); };
        }

        protected IContainer Container { get { return _container; } }

        /// <summary>The words for the min and max; either may be null for no limit.</summary>
        protected abstract string Words(double? min, double? max);

        protected static string Number(double value)
        {
            return value.ToString("0.##", CultureInfo.CurrentCulture);
        }

        /// <summary>"between 1 and 2", "at least 1", "at most 2", or null with neither.</summary>
        protected static string Between(double? min, double? max, string unit = "")
        {
            if (min.HasValue && max.HasValue) return "between " + Number(min.Value) + unit + " and " + Number(max.Value) + unit;
            if (min.HasValue) return "at least " + Number(min.Value) + unit;
            if (max.HasValue) return "at most " + Number(max.Value) + unit;
            return null;
        }

        private void Explain()
        {
            _text.Text = Words(_container.MinValue, _container.MaxValue);
        }

        string IChild.Name { get { return "Example"; } }
        Control IChild.Body { get { return this; } }
        bool IChild.CanShowExample { get { return false; } }
        void IChild.OnShow() { Explain(); }
    }

    /// <summary>Beta: how far the stock moves when the market moves 1%.</summary>
    public class Beta : ConfigDemoExplained
    {
        public Beta(IContainer container) : base(container) { }

        protected override string Words(double? min, double? max)
        {
            string range = Between(min, max);
            if (range == null)
                return "Beta compares a stock's moves with the market's. Type a min or a max to see what it means.";
            return "Stocks with a beta " + range + "." + Environment.NewLine + Environment.NewLine
                + "When the market goes up 1%, such a stock tends to move "
                + Between(min, max, "%") + "; when the market falls 1%, it tends to fall as much."
                + (min.HasValue && min.Value < 0 || max.HasValue && max.Value < 0 ? " A negative beta moves against the market." : "");
        }
    }

    /// <summary>Consolidation days: how long the stock has traded in a narrow range.</summary>
    public class ConfigDemoConsolidationDays : ConfigDemoExplained
    {
        public ConfigDemoConsolidationDays(IContainer container) : base(container) { }

        protected override string Words(double? min, double? max)
        {
            string range = Between(min, max, " days");
            if (range == null)
                return "How many days in a row the stock has stayed in a narrow range. Type a min or a max to see what it means.";
            return "Stocks that have stayed in a narrow range for " + range + " in a row, counting back from yesterday.";
        }
    }

    /// <summary>
    /// Growth over a period, in percent. The config demo file names the filters and their period:
    /// &lt;CONFIG_DEMO_GROWTH PERIOD="quarter"&gt;&lt;FILTER CODE="..."/&gt;&lt;/CONFIG_DEMO_GROWTH&gt;.
    /// </summary>
    public class ConfigDemoGrowth : ConfigDemoExplained
    {
        private readonly string _period;

        public static IEnumerable<KeyValuePair<string, Creator>> GetAll()
        {
            List<KeyValuePair<string, Creator>> result = new List<KeyValuePair<string, Creator>>();
            foreach (XmlNode record in XmlHelper.Enum(XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "CONFIG_DEMO_GROWTH")))
            {
                string period = XmlHelper.PropertyForCulture(record, "PERIOD", "year");
                foreach (XmlNode filter in record)
                    if (XmlHelper.SafeName(filter, "") == "FILTER")
                        result.Add(new KeyValuePair<string, Creator>(XmlHelper.Property(filter, "CODE", ""),
                            container => new ConfigDemoGrowth(container, period)));
            }
            return result;
        }

        public ConfigDemoGrowth(IContainer container, string period) : base(container) { _period = period; }

        protected override string Words(double? min, double? max)
        {
            string range = Between(min, max, "%");
            if (range == null)
                return "Growth over the last " + _period + ". Type a min or a max to see what it means.";
            // 100 grown by the limits shows what the percent does to a number.
            string example = min.HasValue && max.HasValue ? "from 100 to between " + Number(100 + min.Value) + " and " + Number(100 + max.Value)
                : min.HasValue ? "from 100 to at least " + Number(100 + min.Value)
                : "from 100 to at most " + Number(100 + max.Value);
            return "Companies that grew " + range + " over the last " + _period + "." + Environment.NewLine + Environment.NewLine
                + "For example, " + example + ".";
        }
    }

    /// <summary>
    /// A filter explained by the config demo file's own sentence, with {MIN} and {MAX} standing
    /// for the numbers typed in:
    /// &lt;CONFIG_DEMO_EXAMPLE TEXT="Stocks up at least {MIN}% ..."&gt;&lt;FILTER CODE="..."/&gt;&lt;/CONFIG_DEMO_EXAMPLE&gt;.
    /// </summary>
    public class Example : ConfigDemoExplained
    {
        private readonly string _text;

        public static IEnumerable<KeyValuePair<string, Creator>> GetAll()
        {
            List<KeyValuePair<string, Creator>> result = new List<KeyValuePair<string, Creator>>();
            foreach (XmlNode record in XmlHelper.Enum(XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "CONFIG_DEMO_EXAMPLE")))
            {
                string text = XmlHelper.PropertyForCulture(record, "TEXT", "");
                if (text == "") continue;
                foreach (XmlNode filter in record)
                    if (XmlHelper.SafeName(filter, "") == "FILTER")
                        result.Add(new KeyValuePair<string, Creator>(XmlHelper.Property(filter, "CODE", ""),
                            container => new Example(container, text)));
            }
            return result;
        }

        public Example(IContainer container, string text) : base(container) { _text = text; }

        protected override string Words(double? min, double? max)
        {
            return _text.Replace("{MIN}", min.HasValue ? Number(min.Value) : "(no min)")
                .Replace("{MAX}", max.HasValue ? Number(max.Value) : "(no max)");
        }
    }
}
