/*
 * Lets tests run against chosen settings. Each helper swaps one of GuiEnvironment's static node
 * lists for a single loaded document, runs the body, and puts the previous list back in finally,
 * even if the body throws. With reads the shipped common file from the test's base directory.
 * WithGlobal parses the XML string it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using CyleNia.TIProGUI;

namespace CyleNia.Tests.Support
{
    internal static class ShippedSettings
    {
        /// <summary>Runs the body with the phrases and window settings the program ships (bin/Settings/Common.xml).</summary>
        public static void With(Action body)
        {
            XmlDocument shipped = new XmlDocument();
            // Load throws if the file is missing, before anything has been swapped, so nothing
            // needs restoring.
            shipped.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GuiEnvironment.SETTINGS_FOLDER, GuiEnvironment.COMMON_CONFIG_FILE));
            List<XmlNode> xmlConfig = GuiEnvironment.XmlConfig;
            GuiEnvironment.XmlConfig = new List<XmlNode> { shipped.DocumentElement };
            try
            {
                body();
            }
            finally
            {
                GuiEnvironment.XmlConfig = xmlConfig;
            }
        }

        /// <summary>Runs the body with the given global settings (GlobalSettings.xml) in place of the program's.</summary>
        public static void WithGlobal(string xml, Action body)
        {
            XmlDocument given = new XmlDocument();
            // Malformed XML throws here, before GlobalSettings is touched.
            given.LoadXml(xml);
            List<XmlNode> globalSettings = GuiEnvironment.GlobalSettings;
            GuiEnvironment.GlobalSettings = new List<XmlNode> { given.DocumentElement };
            try
            {
                body();
            }
            finally
            {
                GuiEnvironment.GlobalSettings = globalSettings;
            }
        }
    }
}
