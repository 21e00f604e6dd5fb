using System;
using System.IO;
using System.Xml;
using CyleNia.XML;

namespace EvvoTia
{
    /// <summary>
    /// What the Robot remembers between sessions on its own (beside the window layout): which
    /// brokers were connected, so they connect again when the Robot opens.
    /// </summary>
    public class RobotSettings
    {
        public const string FILENAME = "BrokeragePlusSettings.xml";

        private string _fileName;

        /// <summary>Comma-joined internal codes, for example "TSS,PAP".</summary>
        public string ConnectedBrokers { get; set; } = "";

        public static RobotSettings Load(string fileName)
        {
            RobotSettings settings = new RobotSettings { _fileName = fileName };
            try
            {
                if (File.Exists(fileName))
                {
                    XmlDocument document = new XmlDocument();
                    document.XmlResolver = null;
                    document.Load(fileName);
                    settings.ConnectedBrokers = document.DocumentElement.Property("CONNECTED_BROKERS", "");
                }
            }
            catch (Exception)
            {
            }
            return settings;
        }

        public void Save()
        {
            try
            {
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement("BROKERAGE_PLUS_SETTINGS");
                document.AppendChild(root);
                root.SetProperty("CONNECTED_BROKERS", ConnectedBrokers ?? "");
                document.Save(_fileName);
            }
            catch (Exception)
            {
            }
        }
    }
}
