/*
 * Keeps browser chart drawings per symbol, each symbol holding a list of
 * CacheableBrowserChartDrawingTools with at most one entry per timeframe when filled through
 * AddAnnotation. GetAnnotation reads from that dictionary. Save and Restore turn the whole cache
 * into an XML string and back, with each entry writing and reading its own child node. Save nests
 * entries under one node per symbol, the same two-level shape Restore walks.
 */
namespace CyleNia.TIProGUI
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using CyleNia.ZenbeLio;
    using CyleNia.XML;

    public class BrowserChartDrawingToolsCache
    {
        /// <summary>
        /// Keyed by symbol; a null symbol makes the dictionary lookups in AddAnnotation and
        /// GetAnnotation throw.
        /// </summary>
        private Dictionary<string, List<CacheableBrowserChartDrawingTools>> _annotations =
            new Dictionary<string, List<CacheableBrowserChartDrawingTools>>();

        public BrowserChartDrawingToolsCache()
        {
        }

        public void AddAnnotation(CacheableBrowserChartDrawingTools annotation, string symbol)
        {
            if (annotation == null)
            {
                return;
            }

            List<CacheableBrowserChartDrawingTools> symbolAnnotations = new List<CacheableBrowserChartDrawingTools>();

            if (_annotations.ContainsKey(symbol))
            {
                symbolAnnotations = _annotations[symbol];
            }

            // Matching is by timeframe only, so adding a OneMinute entry twice for one symbol
            // replaces the first and the list stays at one item.
            int found = symbolAnnotations.FindIndex(
                x => x.ChartTimeframe == annotation.ChartTimeframe);

            if (found > -1)
            {
                symbolAnnotations[found] = annotation;
            }
            else
            {
                symbolAnnotations.Add(annotation);
            }

            // Needed for a symbol seen for the first time, since its new list is not in the
            // dictionary yet; for a known symbol it stores the same list again.
            _annotations[symbol] = symbolAnnotations;
        }

        public CacheableBrowserChartDrawingTools GetAnnotation(string symbol, ChartTimeframe timeframe)
        {
            List<CacheableBrowserChartDrawingTools> symbolAnnotations = new List<CacheableBrowserChartDrawingTools>();

            if (_annotations.ContainsKey(symbol))
            {
                symbolAnnotations = _annotations[symbol];
            }

            if (symbolAnnotations.DoesNotHaveAny())
            {
                // The default entry returned here is not stored, so changes to it stay out of the
                // cache unless passed to AddAnnotation.
                return new CacheableBrowserChartDrawingTools();
            }

            CacheableBrowserChartDrawingTools drawings = symbolAnnotations.FirstOrDefault(
                x => x.ChartTimeframe == timeframe);

            if (drawings == null)
            {
                return new CacheableBrowserChartDrawingTools();
            }

            return drawings;
        }

        public string Save()
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml("<BROWSER_CHARTS_ANNOTATIONS></BROWSER_CHARTS_ANNOTATIONS>");
                XmlNode root = xml.Node("BROWSER_CHARTS_ANNOTATIONS");

                foreach (string symbol in _annotations.Keys)
                {
                    XmlNode xmlSymbol = root.NewNode("SYMBOL");
                    xmlSymbol.SetProperty("SYMBOL", symbol);

                    foreach (CacheableBrowserChartDrawingTools annot in _annotations[symbol])
                    {
                        annot.Save(xmlSymbol);
                    }
                }

                return xml.OuterXml;
            }
            catch (System.Exception ex)
            {
                string str = ex.StackTrace;
                // Any failure while building gives an empty string rather than partial XML.
                return "";
            }
        }

        public void Restore(string xml)
        {
            try
            {
                // Cleared first, so XML that fails to load leaves the cache empty rather than
                // holding the old entries.
                _annotations.Clear();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xml);
                XmlNode root = doc.Node(0);

                foreach (XmlNode symbol in root.ChildNodes)
                {
                    string symName = symbol.Property("SYMBOL", "");

                    List<CacheableBrowserChartDrawingTools> annotations
                        = new List<CacheableBrowserChartDrawingTools>();

                    foreach (XmlNode annot in symbol.ChildNodes)
                    {
                        CacheableBrowserChartDrawingTools t = new CacheableBrowserChartDrawingTools();
                        t.Restore(annot);
                        annotations.Add(t);
                    }

                    // A symbol name repeated in the XML makes Add throw; the empty catch swallows
                    // it, so restoring stops there, keeping the symbols read before it.
                    _annotations.Add(symName, annotations);
                }
            }
            catch
            {
            }
        }
    }
}
