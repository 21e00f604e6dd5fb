/*
 * Keeps chart annotations in memory per symbol and round-trips them through an XML string.
 * ChartAnnotationCache maps each symbol to a list of CacheableAnnotation; callers add annotations,
 * filter them by timeframe, and look up or remove them by Id. Save writes an ANNOTATIONS root with
 * one SYMBOL element per key, and each SYMBOL element holds the ANNOTATION elements written by
 * CacheableAnnotation.Save. Restore replaces the whole map by parsing such a string, creating one
 * CacheableAnnotation per child element and filling it through CacheableAnnotation.Restore.
 * Annotations compare equal by Id, and the List.Remove calls in the removal methods rely on that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public class ChartAnnotationCache
    {
        /// <summary>
        /// Maps a symbol to its annotations. A list is created on the first add and stays in place,
        /// possibly empty, after removals.
        /// </summary>
        Dictionary<string, List<CacheableAnnotation>> _annotations = new Dictionary<string, List<CacheableAnnotation>>();
        public ChartAnnotationCache()
        {
            
        }

        public void AddAnnotation(CacheableAnnotation annotation, string symbol)
        {
            // When the symbol is already known, the stored list is reused and the annotation is
            // appended in place; otherwise a new one-item list is stored. Nothing checks for an
            // annotation or Id that is already present.
            List<CacheableAnnotation> annotations = new List<CacheableAnnotation>();
            if(_annotations.ContainsKey(symbol)){
                annotations = _annotations[symbol];
            }
            annotations.Add(annotation);

            _annotations[symbol] = annotations;
        }

        public List<CacheableAnnotation> GetAnnotations(string symbol, ChartTimeframe timeframe)
        {
            // An unknown symbol yields an empty result. The result is always a new list, so
            // callers can change it without touching the cache, although the annotation objects
            // themselves are shared.
            List<CacheableAnnotation> annotations = new List<CacheableAnnotation>();
            if (_annotations.ContainsKey(symbol))
            {
                annotations = _annotations[symbol];
            }

            List<CacheableAnnotation> filteredAnnotation = new List<CacheableAnnotation>();
            foreach (CacheableAnnotation annotation in annotations)
            {
                if (annotation.AnnotationType == AnnotationType.HorizontalLine)
                {
                    // No matter the timeframe we want to show the cursor line.
                    filteredAnnotation.Add(annotation);
                }
                else
                {
                    // Other annotations are only shown on their own timeframe.
                    if (annotation.ChartTimeframe == timeframe)
                    {
                        filteredAnnotation.Add(annotation);
                    }
                }
            }

            return filteredAnnotation;
        }

        public CacheableAnnotation GetAnnotation(string id, string symbol)
        {
            // Returns the first annotation with the given Id for the symbol, or null if the symbol
            // is unknown or has no such Id.
            if (_annotations.ContainsKey(symbol))
            {
                List<CacheableAnnotation> annotations = _annotations[symbol].Where(x => x.Id == id).ToList();
                if(annotations.Count > 0) 
                {
                    return annotations.First();
                }
            }

            return null;
        }

        public void RemoveAnnotation(string id, string symbol)
        {
            if(_annotations.ContainsKey(symbol))
            {
                // All entries with the Id are collected first and removed afterwards, because
                // removing while enumerating the stored list would throw. List.Remove uses the
                // Id-based Equals, so each call drops the first entry with that Id; with two
                // entries of Id "a", the two calls remove both.
                List<CacheableAnnotation> annotations = _annotations[symbol].Where(x => x.Id == id).ToList();
                if (annotations.Count > 0)
                {
                    foreach (var annotation in annotations)
                    {
                        _annotations[symbol].Remove(annotation);
                    }
                }
            }
        }

        /// <summary>
        /// Empties the symbol's list but keeps the key with an empty list, and returns the removed
        /// Ids in stored order. An unknown symbol gives an empty list.
        /// </summary>
        public List<string> RemoveAllAnnotation(string symbol)
        {
            List<string> ret = new List<string>();
            if(_annotations.ContainsKey(symbol))
            {
                // ToList takes a copy so the loop can remove from the stored list while iterating.
                foreach(var annotation in _annotations[symbol].ToList())
                {
                    ret.Add(annotation.Id);
                    _annotations[symbol].Remove(annotation);
                }
            }

            return ret;
        }

        public string Save()
        {
            try
            {
                XmlDocument description = new XmlDocument();
                description.LoadXml("<ANNOTATIONS></ANNOTATIONS>");
                XmlNode parent = XmlHelper.Node(description, "ANNOTATIONS");

                // Each key is written as a SYMBOL property on its node, which Restore reads back.
                // Symbols whose lists are empty still get a node.
                foreach (string key in _annotations.Keys)
                {
                    XmlNode symbolNode = XmlHelper.NewNode(parent, "SYMBOL");
                    XmlHelper.SetProperty(symbolNode, "SYMBOL", key);
                    foreach (var annotation in _annotations[key])
                    {
                        annotation.Save(symbolNode);
                    }
                }

                return description.OuterXml;
            }
            catch (Exception e)
            {
                _ = e.StackTrace;
                // Any failure while building the XML yields an empty string rather than partial
                // XML.
                return "";
            }
        }

        public void Restore(string xml)
        {
            try
            {
                // The cache is emptied before parsing. A string that fails to load therefore
                // leaves the cache empty, and a failure midway keeps only the symbols added before
                // it. A repeated symbol makes Dictionary.Add throw, which ends the restore at that
                // point.
                _annotations.Clear();

                XmlDocument description = new XmlDocument();
                description.LoadXml(xml);

                XmlNode parent = XmlHelper.Node(description, 0);

                // Every child of the root is read as a symbol element, and every child of a symbol
                // element as an annotation.
                foreach (XmlNode symbolNode in parent.ChildNodes)
                {
                    string symbol = XmlHelper.Property(symbolNode, "SYMBOL", "");
                    List<CacheableAnnotation> annotations = new List<CacheableAnnotation>();
                    foreach (XmlNode annotationElement in symbolNode.ChildNodes)
                    {
                        CacheableAnnotation annotation = new CacheableAnnotation();
                        annotation.Restore(annotationElement);

                        annotations.Add(annotation);
                    }

                    _annotations.Add(symbol, annotations);
                }
            }
            catch 
            {
                
            }
        }
    }

    /// <summary>
    /// One chart annotation as stored in the cache: its geometry, color, text, line width and the
    /// timeframe it was drawn on, identified by Id.
    /// </summary>
    public class CacheableAnnotation
    {
        public CacheableAnnotation() {

        }
        public ChartTimeframe ChartTimeframe { get; set; }

        public AnnotationType AnnotationType { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public double Y { get; set; }
        public System.Drawing.Color Color { get; set; }
        public double StartTime { get; set; }
        public string Id { get; set; }
        public string Text { get; set; }
        public int LineWidth { get; set; }

        /// <summary>
        /// Two annotations are equal when their Ids match, whatever their other values. The cache's
        /// List.Remove calls depend on this.
        /// </summary>
        public override bool Equals(object obj)
        {
            CacheableAnnotation other = obj as CacheableAnnotation;
            if(other ==  null)
            {
                return false;
            }
            return other.Id == Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Writes one ANNOTATION child under the given node. The property names must match the ones
        /// Restore reads, including the mixed-case LineWidth.
        /// </summary>
        public void Save(XmlNode parent)
        {
            XmlElement propertiesElem = XmlHelper.NewNode(parent, "ANNOTATION");
            XmlHelper.SetProperty(propertiesElem, "TIMEFRAME", ChartTimeframe);
            XmlHelper.SetProperty(propertiesElem, "TYPE", AnnotationType);
            XmlHelper.SetProperty(propertiesElem, "HEIGHT", Height);
            XmlHelper.SetProperty(propertiesElem, "WIDTH", Width);
            XmlHelper.SetProperty(propertiesElem, "Y", Y);
            XmlHelper.SetProperty(propertiesElem, "COLOR", Color);
            XmlHelper.SetProperty(propertiesElem, "START_TIME", StartTime);
            XmlHelper.SetProperty(propertiesElem, "ID", Id);
            XmlHelper.SetProperty(propertiesElem, "TEXT", Text);
            XmlHelper.SetProperty(propertiesElem, "LineWidth", LineWidth);
        }

        public void Restore(XmlNode description)
        {
            // Missing properties fall back to defaults: Daily timeframe, Trendline type, 0 for
            // sizes, Y and start time, black color, empty Id and text, and a line width of 2.
            ChartTimeframe = XmlHelper.PropertyEnum<ChartTimeframe>(description, "TIMEFRAME", ChartTimeframe.Daily);
            AnnotationType = XmlHelper.PropertyEnum<AnnotationType>(description, "TYPE", AnnotationType.Trendline);
            Height = XmlHelper.Property(description, "HEIGHT", 0.0);
            Width = XmlHelper.Property(description, "WIDTH", 0.0);
            Y = XmlHelper.Property(description, "Y", 0.0);
            Color = XmlHelper.Property(description, "COLOR", System.Drawing.Color.Black);
            StartTime = XmlHelper.Property(description, "START_TIME", 0.0);
            Id = XmlHelper.Property(description, "ID", "");
            Text = XmlHelper.Property(description, "TEXT", "");
            LineWidth = XmlHelper.Property(description, "LineWidth", 2);
        }
    }
}
