/*
 * Keeps the connected brokers and the strategies in one XML file. Load remembers the file name,
 * and Save later writes to that same file. Both catch every exception without reporting it. A
 * missing or unreadable file gives empty settings, and a failed save leaves the old file as it
 * was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using CyleNia.XML;

namespace EvvoTia
{
    /// <summary>
    /// What the Robot remembers between sessions on its own (beside the window layout): which
    /// brokers were connected, so they connect again when the Robot opens, and the user's
    /// strategies.
    /// </summary>
    public class RobotSettings
    {
        public const string FILENAME = "BrokeragePlusSettings.xml";

        private string _fileName;

        /// <summary>Comma-joined internal codes, for example "TSS,PAP".</summary>
        public string ConnectedBrokers { get; set; } = "";

        /// <summary>The user's strategies.</summary>
        public List<TradingStrategy> Strategies { get; set; } = new List<TradingStrategy>();

        public static RobotSettings Load(string fileName)
        {
            // The file name is kept even when the file does not exist yet, so a later Save creates
            // it.
            RobotSettings settings = new RobotSettings { _fileName = fileName };
            try
            {
                if (File.Exists(fileName))
                {
                    XmlDocument document = new XmlDocument();
                    // Stops the loader from fetching external resources that the file refers to.
                    document.XmlResolver = null;
                    document.Load(fileName);
                    // Reads from the root element whatever its name; Save names it
                    // BROKERAGE_PLUS_SETTINGS.
                    settings.ConnectedBrokers = document.DocumentElement.Property("CONNECTED_BROKERS", "");
                    XmlNode strategiesNode = document.DocumentElement.Node("STRATEGIES");
                    if (strategiesNode != null)
                    {
                        // Each child of STRATEGIES becomes one strategy, whatever its name. If a
                        // Restore throws, the strategies added before it are kept, and the rest
                        // are dropped.
                        foreach (XmlNode strategyNode in strategiesNode.ChildNodes)
                        {
                            TradingStrategy strategy = new TradingStrategy();
                            strategy.Restore(strategyNode);
                            settings.Strategies.Add(strategy);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Returned even after a failed read, holding whatever was read up to that point.
            return settings;
        }

        public void Save()
        {
            try
            {
                XmlDocument document = new XmlDocument();
                XmlElement root = document.CreateElement("BROKERAGE_PLUS_SETTINGS");
                document.AppendChild(root);
                // A null list is written as "", so it loads back as "".
                root.SetProperty("CONNECTED_BROKERS", ConnectedBrokers ?? "");
                XmlNode strategiesNode = root.NewNode("STRATEGIES");
                foreach (TradingStrategy strategy in Strategies)
                    strategy.Save(strategiesNode.NewNode("STRATEGY"));
                // Builds the whole document anew and overwrites the file.
                document.Save(_fileName);
            }
            catch (Exception)
            {
            }
        }
    }
}
