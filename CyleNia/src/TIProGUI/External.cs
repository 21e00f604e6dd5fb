/*
 * ExternalLink holds per-target link settings and writes them to, or reads them from, an XML node
 * through XmlHelper. Save and Restore use the same property keys, so a node written by Save can be
 * read back by Restore. RawSymbolInfo groups a symbol with its exchange, row data, link channel
 * and dock window id. SymbolLinkChannels keeps one shared name-to-color map that LoadChannels
 * rebuilds from the GuiEnvironment XML config, or from three built-in colors when that config has
 * no channels node.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    [Serializable]
    public class ExternalLink
    {
        public IntPtr TargetHandle { get; set; }
        /// <summary>
        /// Point is neither written by Save nor read by Restore, so it lives only in memory.
        /// </summary>
        private Point? _point = null;
        private bool _enabled = true;
        private bool _beginningIsCutoff = false;
        private bool _useAlternateMethod = false;
        /// <summary>
        /// Restore falls back to "" for RULE and RULE_ID, not to these initial values.
        /// </summary>
        private string _ruleId = "NONE";
        private string _rule = "None";

        public ExternalLink()
        {
        }

        public Point? Point
        {
            get { return _point; }
            set { _point = value; }
        }

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public bool BeginningIsCutoff
        {
            get { return _beginningIsCutoff; }
            set { _beginningIsCutoff = value; }
        }

        public bool UseAlternateMethod
        {
            get { return _useAlternateMethod; }
            set { _useAlternateMethod = value; }
        }

        public string RuleId
        {
            get { return _ruleId; }
            set { _ruleId = value; }
        }

        public string Rule
        {
            get { return _rule; }
            set { _rule = value; }
        }
        
        /// <summary>
        /// The text form is just the handle's numeric value.
        /// </summary>
        public override string ToString()
        {
            return TargetHandle.ToString();
        }

        public void Save(XmlNode description)
        {
            XmlHelper.SetProperty(description, "ENABLED", _enabled);
            XmlHelper.SetProperty(description, "BEGINNING_CUTOFF", _beginningIsCutoff);
            XmlHelper.SetProperty(description, "ALTERNATE_METHOD", _useAlternateMethod);
            XmlHelper.SetProperty(description, "RULE", _rule);
            XmlHelper.SetProperty(description, "RULE_ID", _ruleId);
            XmlHelper.SetProperty(description, "TARGET_HANDLE", TargetHandle);
        }

        public void Restore(XmlNode description)
        {
            _enabled = XmlHelper.Property(description, "ENABLED", true);
            _beginningIsCutoff = XmlHelper.Property(description, "BEGINNING_CUTOFF", false);
            _useAlternateMethod = XmlHelper.Property(description, "ALTERNATE_METHOD", false);
            _rule = XmlHelper.Property(description, "RULE", "");
            _ruleId = XmlHelper.Property(description, "RULE_ID", "");
            // The handle is saved as an IntPtr but read back with an int default of 0 and then
            // cast to IntPtr.
            TargetHandle = (IntPtr)XmlHelper.Property(description, "TARGET_HANDLE", 0);
        }
    }

    public class RawSymbolInfo
    {
        public RawSymbolInfo() { }

        public RawSymbolInfo(string symbol, string exchange, CyleNia.MiscSupport.RowData rowData, string linkChannel, string dockWindowID)
        {
            Symbol = symbol;
            Exchange = exchange;
            RowData = rowData;
            LinkChannel = linkChannel;
            DockWindowID = dockWindowID;
        }

        public String Symbol
        {
            get;
            set;
        }

        public String Exchange
        {
            get;
            set;
        }

        public CyleNia.MiscSupport.RowData RowData
        {
            get;
            set;
        }

        public string LinkChannel
        {
            get;
            set;
        }

        public string DockWindowID
        {
            get;
            set;
        }
    }

    public static class SymbolLinkChannels
    {
        /// <summary>
        /// These are public static fields rather than constants, so other code can reassign them at
        /// runtime.
        /// </summary>
        public static string DefaultLinkChannel = "Link to All";
        public static string DockWindowChannel = "Dock Window";

        private static Dictionary<string, Color> _channels = new Dictionary<string, Color>();

        /// <summary>
        /// The setter swaps in a whole new dictionary, and LoadChannels then clears and refills
        /// that dictionary.
        /// </summary>
        public static Dictionary<string, Color> Channels
        {
            get { return _channels; }
            set { _channels = value; }
        }

        public static void LoadChannels()
        {
            // Clearing first lets LoadChannels run again without Add throwing on keys already
            // present.
            _channels.Clear();

            var channelNodes = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SYMBOL_LINKING"), "LINK_CHANNELS");
            if (channelNodes != null)
            {
                // Only the first node returned for LINK_CHANNELS is walked. Each child gives a
                // NAME and a COLOR that ColorTranslator.FromHtml parses, so "#FF0000" and "Red"
                // both work. Two children with the same NAME make Add throw.
                foreach (XmlNode channel in channelNodes[0])
                {
                    _channels.Add( XmlHelper.Property(channel, "NAME", ""), ColorTranslator.FromHtml( XmlHelper.Property(channel, "COLOR", "")));
                }
            }
            else
            {
                _channels.Add("Green", Color.Green);
                _channels.Add("Red", Color.Red);
                _channels.Add("Blue", Color.Blue);
            }
        }
    }
}
