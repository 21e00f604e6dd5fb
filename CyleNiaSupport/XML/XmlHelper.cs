using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace CyleNia.XML
{
    /// <summary>
    /// Reads and writes the XML the program keeps everywhere: server replies, layouts and the
    /// settings lists. A value is an attribute of an element ("property"); numbers, dates and
    /// booleans use the server's wire format (invariant culture, booleans as 1 and 0).
    ///
    /// There are two families of members:
    /// - XmlNode: one element.
    /// - List&lt;XmlNode&gt;: a cascading list of settings. The first node in the list that has
    ///   the value wins, so a user's settings can sit in front of the program's defaults.
    ///
    /// Every getter accepts null and returns the default, so callers can chain
    /// Node(Node(x, "A"), "B") without checking each step.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// The colour Property returns for "no colour". Callers pass it as the default and compare
        /// the result with it.
        /// </summary>
        public static readonly Color InvalidColor = Color.Empty;

        #region XmlNode: navigation

        /// <summary>
        /// The first child element with this name, or null.
        /// </summary>
        public static XmlElement Node(this XmlNode node, string name)
        {
            if (null == node || null == name)
                return null;
            foreach (XmlNode child in node.ChildNodes)
                if (child is XmlElement && child.Name == name)
                    return (XmlElement)child;
            return null;
        }

        /// <summary>
        /// The i-th child element (counting elements only), or null. Node(document) and
        /// Node(document, 0) are the root element.
        /// </summary>
        public static XmlElement Node(this XmlNode node, int index = 0)
        {
            if (null == node || index < 0)
                return null;
            foreach (XmlNode child in node.ChildNodes)
                if (child is XmlElement)
                {
                    if (index == 0)
                        return (XmlElement)child;
                    index--;
                }
            return null;
        }

        /// <summary>
        /// The child elements, in order. Empty when node is null.
        /// </summary>
        public static IEnumerable<XmlNode> Enum(this XmlNode node)
        {
            if (null == node)
                yield break;
            foreach (XmlNode child in node.ChildNodes)
                if (child is XmlElement)
                    yield return child;
        }

        /// <summary>
        /// The element's name, or defaultValue when node is null.
        /// </summary>
        public static string SafeName(this XmlNode node, string defaultValue = "")
        {
            if (null == node)
                return defaultValue;
            return node.Name;
        }

        /// <summary>
        /// The inner text, or defaultValue when node is null.
        /// </summary>
        public static string Text(this XmlNode node, string defaultValue = "")
        {
            if (null == node)
                return defaultValue;
            return node.InnerText;
        }

        /// <summary>
        /// Parses a message body. Null when the body is null or is not well-formed XML.
        /// </summary>
        public static XmlDocument Get(byte[] body)
        {
            if (null == body)
                return null;
            try
            {
                XmlDocument result = new XmlDocument();
                using (MemoryStream stream = new MemoryStream(body))
                    result.Load(stream);
                return result;
            }
            catch (XmlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Appends a new child element and returns it. With a null parent the element becomes the
        /// root of a new document.
        /// </summary>
        public static XmlElement NewNode(this XmlNode parent, string name)
        {
            XmlDocument document;
            if (null == parent)
            {
                document = new XmlDocument();
                parent = document;
            }
            else
                document = parent as XmlDocument ?? parent.OwnerDocument;
            XmlElement result = document.CreateElement(name);
            parent.AppendChild(result);
            return result;
        }

        /// <summary>
        /// Serializes an object with the framework's XmlSerializer and returns the root element.
        /// </summary>
        public static XmlNode SerializeToXmlNode(object toSerialize)
        {
            if (null == toSerialize)
                return null;
            XmlDocument document = new XmlDocument();
            System.Xml.Serialization.XmlSerializer serializer =
                new System.Xml.Serialization.XmlSerializer(toSerialize.GetType());
            using (XmlWriter writer = document.CreateNavigator().AppendChild())
                serializer.Serialize(writer, toSerialize);
            return document.DocumentElement;
        }

        #endregion

        #region XmlNode: reading properties

        /// <summary>
        /// The raw attribute value, or null when the node or the attribute is missing.
        /// </summary>
        public static string Property(this XmlNode node, string name)
        {
            if (null == node || null == name || null == node.Attributes)
                return null;
            XmlAttribute attribute = node.Attributes[name];
            if (null == attribute)
                return null;
            return attribute.Value;
        }

        public static string Property(this XmlNode node, string name, string defaultValue)
        {
            return Property(node, name) ?? defaultValue;
        }

        public static bool Property(this XmlNode node, string name, bool defaultValue)
        {
            bool result;
            return TryParse(Property(node, name), out result) ? result : defaultValue;
        }

        public static int Property(this XmlNode node, string name, int defaultValue)
        {
            int result;
            return TryParse(Property(node, name), out result) ? result : defaultValue;
        }

        public static long Property(this XmlNode node, string name, long defaultValue)
        {
            long result;
            return TryParse(Property(node, name), out result) ? result : defaultValue;
        }

        public static double Property(this XmlNode node, string name, double defaultValue)
        {
            double result;
            return TryParse(Property(node, name), out result) ? result : defaultValue;
        }

        public static float Property(this XmlNode node, string name, float defaultValue)
        {
            double result;
            return TryParse(Property(node, name), out result) ? (float)result : defaultValue;
        }

        public static decimal Property(this XmlNode node, string name, decimal defaultValue)
        {
            decimal result;
            return TryParse(Property(node, name), out result) ? result : defaultValue;
        }

        public static Color Property(this XmlNode node, string name, Color defaultValue)
        {
            Color result;
            return TryParse(Property(node, name), out result) ? result : defaultValue;
        }

        public static DateTime Property(this XmlNode node, string name, DateTime defaultValue)
        {
            DateTime result;
            return TryParse(Property(node, name), out result) ? result : defaultValue;
        }

        public static TimeSpan Property(this XmlNode node, string name, TimeSpan defaultValue)
        {
            TimeSpan result;
            return TryParse(Property(node, name), out result) ? result : defaultValue;
        }

        /// <summary>
        /// An enum stored by member name (case ignored) or by number.
        /// </summary>
        public static TEnum Property<TEnum>(this XmlNode node, string name, TEnum defaultValue)
            where TEnum : struct, System.Enum
        {
            return PropertyEnum(node, name, defaultValue);
        }

        public static TEnum PropertyEnum<TEnum>(this XmlNode node, string name, TEnum defaultValue)
            where TEnum : struct
        {
            TEnum result;
            return TryParseEnum(Property(node, name), out result) ? result : defaultValue;
        }

        public static int? PropertyInt32(this XmlNode node, string name)
        {
            int result;
            return TryParse(Property(node, name), out result) ? result : (int?)null;
        }

        public static double? PropertyDouble(this XmlNode node, string name)
        {
            double result;
            return TryParse(Property(node, name), out result) ? result : (double?)null;
        }

        public static bool? PropertyBool(this XmlNode node, string name)
        {
            bool result;
            return TryParse(Property(node, name), out result) ? result : (bool?)null;
        }

        /// <summary>
        /// A text that can be translated. NAME_xx-YY, then NAME_xx (the current UI culture),
        /// then NAME; defaultValue when none is present.
        /// </summary>
        public static string PropertyForCulture(this XmlNode node, string name, string defaultValue)
        {
            if (null == node || null == name)
                return defaultValue;
            foreach (string candidate in CultureNames(name))
            {
                string value = Property(node, candidate);
                if (null != value)
                    return value;
            }
            return defaultValue;
        }

        #endregion

        #region XmlNode: writing properties

        /// <summary>
        /// Sets an attribute. A null node is ignored; a null value removes the attribute.
        /// </summary>
        public static void SetProperty(this XmlNode node, string name, string value)
        {
            XmlElement element = AsElement(node);
            if (null == element)
                return;
            if (null == value)
                element.RemoveAttribute(name);
            else
                element.SetAttribute(name, value);
        }

        public static void SetProperty(this XmlNode node, string name, bool value)
        {
            SetProperty(node, name, value ? "1" : "0");
        }

        public static void SetProperty(this XmlNode node, string name, int value)
        {
            SetProperty(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetProperty(this XmlNode node, string name, long value)
        {
            SetProperty(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void SetProperty(this XmlNode node, string name, double value)
        {
            SetProperty(node, name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public static void SetProperty(this XmlNode node, string name, float value)
        {
            SetProperty(node, name, value.ToString("R", CultureInfo.InvariantCulture));
        }

        public static void SetProperty(this XmlNode node, string name, decimal value)
        {
            SetProperty(node, name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Colours are stored as their ARGB number, the form Property(node, name, Color) reads.
        /// </summary>
        public static void SetProperty(this XmlNode node, string name, Color value)
        {
            SetProperty(node, name, value.ToArgb());
        }

        public static void SetProperty(this XmlNode node, string name, DateTime value)
        {
            SetProperty(node, name, value.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture));
        }

        public static void SetProperty(this XmlNode node, string name, TimeSpan value)
        {
            SetProperty(node, name, value.ToString("c", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Any other value goes through the typed overloads when it is one of their types, else
        /// through its invariant string form (enums by member name).
        /// </summary>
        public static void SetProperty(this XmlNode node, string name, object value)
        {
            if (null == value)
                SetProperty(node, name, (string)null);
            else if (value is string)
                SetProperty(node, name, (string)value);
            else if (value is bool)
                SetProperty(node, name, (bool)value);
            else if (value is double)
                SetProperty(node, name, (double)value);
            else if (value is float)
                SetProperty(node, name, (float)value);
            else if (value is Color)
                SetProperty(node, name, (Color)value);
            else if (value is DateTime)
                SetProperty(node, name, (DateTime)value);
            else if (value is TimeSpan)
                SetProperty(node, name, (TimeSpan)value);
            else
                SetProperty(node, name, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public static void SetProperty<T>(this XmlNode node, string name, T value)
        {
            SetProperty(node, name, (object)value);
        }

        #endregion

        #region List<XmlNode>: the cascading settings list

        /// <summary>
        /// The child with this name of every node in the list, in the same order; nodes without
        /// that child are skipped. Never null.
        /// </summary>
        public static List<XmlNode> Node(this List<XmlNode> nodes, string name)
        {
            List<XmlNode> result = new List<XmlNode>();
            if (null == nodes)
                return result;
            foreach (XmlNode node in nodes)
            {
                XmlNode child = Node(node, name);
                if (null != child)
                    result.Add(child);
            }
            return result;
        }

        /// <summary>
        /// The first node of the list, or null.
        /// </summary>
        public static XmlNode Select(this List<XmlNode> nodes)
        {
            if (null == nodes)
                return null;
            foreach (XmlNode node in nodes)
                if (null != node)
                    return node;
            return null;
        }

        /// <summary>
        /// The raw value from the first node that has the attribute, or null.
        /// </summary>
        public static string Property(this List<XmlNode> nodes, string name)
        {
            if (null == nodes)
                return null;
            foreach (XmlNode node in nodes)
            {
                string value = Property(node, name);
                if (null != value)
                    return value;
            }
            return null;
        }

        public static string Property(this List<XmlNode> nodes, string name, string defaultValue)
        {
            return Property(nodes, name) ?? defaultValue;
        }

        public static bool Property(this List<XmlNode> nodes, string name, bool defaultValue)
        {
            bool result;
            return FirstParsed(nodes, name, TryParse, out result) ? result : defaultValue;
        }

        public static int Property(this List<XmlNode> nodes, string name, int defaultValue)
        {
            int result;
            return FirstParsed(nodes, name, TryParse, out result) ? result : defaultValue;
        }

        public static long Property(this List<XmlNode> nodes, string name, long defaultValue)
        {
            long result;
            return FirstParsed(nodes, name, TryParse, out result) ? result : defaultValue;
        }

        public static double Property(this List<XmlNode> nodes, string name, double defaultValue)
        {
            double result;
            return FirstParsed(nodes, name, TryParse, out result) ? result : defaultValue;
        }

        public static float Property(this List<XmlNode> nodes, string name, float defaultValue)
        {
            double result;
            return FirstParsed(nodes, name, TryParse, out result) ? (float)result : defaultValue;
        }

        public static decimal Property(this List<XmlNode> nodes, string name, decimal defaultValue)
        {
            decimal result;
            return FirstParsed(nodes, name, TryParse, out result) ? result : defaultValue;
        }

        public static Color Property(this List<XmlNode> nodes, string name, Color defaultValue)
        {
            Color result;
            return FirstParsed(nodes, name, TryParse, out result) ? result : defaultValue;
        }

        public static TEnum Property<TEnum>(this List<XmlNode> nodes, string name, TEnum defaultValue)
            where TEnum : struct, System.Enum
        {
            return PropertyEnum(nodes, name, defaultValue);
        }

        public static TEnum PropertyEnum<TEnum>(this List<XmlNode> nodes, string name, TEnum defaultValue)
            where TEnum : struct
        {
            TEnum result;
            return FirstParsed(nodes, name, TryParseEnum, out result) ? result : defaultValue;
        }

        public static string PropertyForCulture(this List<XmlNode> nodes, string name, string defaultValue)
        {
            if (null == nodes)
                return defaultValue;
            foreach (XmlNode node in nodes)
            {
                string value = PropertyForCulture(node, name, null);
                if (null != value)
                    return value;
            }
            return defaultValue;
        }

        /// <summary>
        /// The inner text of the first node that has some, or defaultValue.
        /// </summary>
        public static string Text(this List<XmlNode> nodes, string defaultValue = "")
        {
            if (null == nodes)
                return defaultValue;
            foreach (XmlNode node in nodes)
                if (null != node && node.InnerText != "")
                    return node.InnerText;
            return defaultValue;
        }

        /// <summary>
        /// The child elements of every node in the list, in order.
        /// </summary>
        public static IEnumerable<XmlNode> Enum(this List<XmlNode> nodes)
        {
            if (null == nodes)
                yield break;
            foreach (XmlNode node in nodes)
                foreach (XmlNode child in Enum(node))
                    yield return child;
        }

        #endregion

        #region Parsing

        private delegate bool Parser<T>(string value, out T result);

        private static bool FirstParsed<T>(List<XmlNode> nodes, string name, Parser<T> parser, out T result)
        {
            if (null != nodes)
                foreach (XmlNode node in nodes)
                    if (parser(Property(node, name), out result))
                        return true;
            result = default(T);
            return false;
        }

        private static bool TryParse(string value, out bool result)
        {
            result = false;
            if (null == value)
                return false;
            value = value.Trim();
            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                result = true;
                return true;
            }
            return value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryParse(string value, out int result)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        private static bool TryParse(string value, out long result)
        {
            return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        private static bool TryParse(string value, out double result)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        private static bool TryParse(string value, out decimal result)
        {
            return decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        private static bool TryParse(string value, out DateTime result)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result);
        }

        private static bool TryParse(string value, out TimeSpan result)
        {
            return TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// A colour is an ARGB number (what SetProperty writes), #RRGGBB or a colour name.
        /// </summary>
        private static bool TryParse(string value, out Color result)
        {
            result = InvalidColor;
            if (string.IsNullOrWhiteSpace(value))
                return false;
            value = value.Trim();
            int argb;
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out argb))
            {
                result = Color.FromArgb(argb);
                return true;
            }
            try
            {
                result = ColorTranslator.FromHtml(value);
                return !result.IsEmpty;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TryParseEnum<TEnum>(string value, out TEnum result) where TEnum : struct
        {
            result = default(TEnum);
            if (string.IsNullOrWhiteSpace(value))
                return false;
            return System.Enum.TryParse(value.Trim(), true, out result);
        }

        #endregion

        private static XmlElement AsElement(XmlNode node)
        {
            if (node is XmlDocument)
                return ((XmlDocument)node).DocumentElement;
            return node as XmlElement;
        }

        private static IEnumerable<string> CultureNames(string name)
        {
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            if (!string.IsNullOrEmpty(culture.Name))
            {
                yield return name + "_" + culture.Name;
                yield return name + "_" + culture.TwoLetterISOLanguageName;
            }
            yield return name;
        }
    }
}
