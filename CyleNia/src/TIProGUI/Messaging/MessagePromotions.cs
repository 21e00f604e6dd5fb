using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>Where promotions come from: the server's list, else a promotions.xml in the data folder.</summary>
    public static class MessagePromotions
    {
        public const string FileName = "promotions.xml";

        /// <summary>
        /// The promotions the server sent (PROMOTION children of its node); without them, those in
        /// the data folder's file. Unreadable entries are skipped; never null.
        /// </summary>
        public static List<Promotion> Load(string dataDirectory, XmlNode serverPromotions)
        {
            XmlNode root = serverPromotions;
            if (root == null && !string.IsNullOrEmpty(dataDirectory))
            {
                string path = Path.Combine(dataDirectory, FileName);
                if (File.Exists(path))
                {
                    try
                    {
                        var doc = new XmlDocument();
                        doc.Load(path);
                        root = doc.DocumentElement;
                    }
                    catch (Exception) { root = null; }
                }
            }
            var list = new List<Promotion>();
            if (root == null) return list;
            foreach (XmlNode node in root.SelectNodes("PROMOTION"))
            {
                Promotion promo = Promotion.FromXml(node);
                if (promo != null) list.Add(promo);
            }
            return list;
        }
    }
}
