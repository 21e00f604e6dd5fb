using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace CyleNia.XML
{
    /// <summary>
    /// Marks a class that takes part in XmlSerializer. Before the serializer encodes or decodes
    /// anything it runs the class's static XmlSerializerInit() method once, where the class
    /// registers its decoders, encoders and known objects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public class XmlSerializerInitAttribute : Attribute
    {
        /// <summary>
        /// The TYPE tags the class registers, "*" when it does not say.
        /// </summary>
        public string Types { get; private set; }

        public XmlSerializerInitAttribute(string types = "*")
        {
            Types = types;
        }
    }

    /// <summary>
    /// Saves objects (the DataNode factories and viewers of a layout) into an XML element and
    /// reads them back. Every encoded element has a TYPE property that selects the decoder.
    /// </summary>
    public static class XmlSerializer
    {
        /// <summary>
        /// An object that writes itself. It still needs a decoder registered under the TYPE it
        /// writes.
        /// </summary>
        public interface Self
        {
            void Encode(XmlElement body);
        }

        public delegate object Decoder(XmlElement body);
        public delegate void Encoder(object toEncode, XmlElement body);

        private const string TYPE = "TYPE";
        private const string KNOWN_OBJECT = "KNOWN_OBJECT";
        private const string NAME = "NAME";

        private static readonly object _mutex = new object();
        private static readonly Dictionary<string, Decoder> _decoders = new Dictionary<string, Decoder>();
        private static readonly Dictionary<Type, Encoder> _encoders = new Dictionary<Type, Encoder>();
        private static readonly Dictionary<string, object> _knownByName = new Dictionary<string, object>();
        private static readonly Dictionary<object, string> _knownByObject = new Dictionary<object, string>();
        private static readonly HashSet<Assembly> _initialized = new HashSet<Assembly>();

        public static void RegisterDecoder(string type, Decoder decoder)
        {
            lock (_mutex)
                _decoders[type] = decoder;
        }

        public static void RegisterEncoder(Type type, Encoder encoder)
        {
            lock (_mutex)
                _encoders[type] = encoder;
        }

        /// <summary>
        /// A fixed object (for example a shared transformation) saved by name only.
        /// </summary>
        public static void AddKnownObject(object value, string name)
        {
            lock (_mutex)
            {
                _knownByName[name] = value;
                _knownByObject[value] = name;
            }
        }

        /// <summary>
        /// Writes toEncode into body. Null writes nothing, and Decode gives null back.
        /// </summary>
        public static void Encode(object toEncode, XmlElement body)
        {
            if (null == toEncode)
                return;
            Init();
            string knownName;
            Encoder encoder = null;
            lock (_mutex)
            {
                if (!_knownByObject.TryGetValue(toEncode, out knownName))
                    for (Type type = toEncode.GetType(); null != type && null == encoder; type = type.BaseType)
                        _encoders.TryGetValue(type, out encoder);
            }
            if (null != knownName)
            {
                XmlHelper.SetProperty(body, TYPE, KNOWN_OBJECT);
                XmlHelper.SetProperty(body, NAME, knownName);
            }
            else if (toEncode is Self)
                ((Self)toEncode).Encode(body);
            else if (null != encoder)
                encoder(toEncode, body);
            else
                throw new ArgumentException("No XML encoder for " + toEncode.GetType().FullName);
        }

        /// <summary>
        /// Reads back what Encode wrote. Throws when the TYPE has no decoder.
        /// </summary>
        public static object Decode(XmlElement body)
        {
            string type = XmlHelper.Property(body, TYPE);
            if (null == type)
                return null;
            Init();
            lock (_mutex)
            {
                if (type == KNOWN_OBJECT)
                {
                    object known;
                    string name = XmlHelper.Property(body, NAME, "");
                    if (!_knownByName.TryGetValue(name, out known))
                        throw new ArgumentException("Unknown object " + name);
                    return known;
                }
            }
            Decoder decoder;
            lock (_mutex)
                _decoders.TryGetValue(type, out decoder);
            if (null == decoder)
                throw new ArgumentException("No XML decoder for TYPE=" + type);
            return decoder(body);
        }

        /// <summary>
        /// Runs XmlSerializerInit() of every marked class in the assemblies loaded so far, once
        /// per assembly.
        /// </summary>
        private static void Init()
        {
            List<Type> toInit = new List<Type>();
            lock (_mutex)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!_initialized.Add(assembly) || assembly.IsDynamic)
                        continue;
                    Type[] types;
                    try
                    {
                        types = assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        types = ex.Types;
                    }
                    foreach (Type type in types)
                        if (null != type && type.IsDefined(typeof(XmlSerializerInitAttribute), false))
                            toInit.Add(type);
                }
            }
            foreach (Type type in toInit)
            {
                MethodInfo method = type.GetMethod("XmlSerializerInit",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (null != method)
                    method.Invoke(null, null);
            }
        }
    }
}
