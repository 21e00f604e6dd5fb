using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// The usual factory: a creator, the kind of node it makes (MetaData, normally the node's
    /// type) and the arguments handed to the creator. Two of them are equal when the kind and the
    /// arguments are, so equal requests share one node.
    /// </summary>
    public class FactoryWithHash : DataNode.Factory, XmlSerializer.Self
    {
        private readonly DataNode.Creator _creator;
        private readonly object _metaData;

        public object Arguments { get; private set; }

        public override object MetaData
        {
            get { return _metaData; }
        }

        public FactoryWithHash(DataNode.Creator creator, object metaData, object arguments)
        {
            _creator = creator;
            _metaData = metaData;
            Arguments = arguments;
        }

        protected override DataNode Create()
        {
            return _creator(Arguments);
        }

        public override DataNode.Factory ReplaceWith(Dictionary<string, object> replacements)
        {
            object replaced = StaticList.ReplaceItem(Arguments, replacements);
            return Equals(replaced, Arguments) ? this : new FactoryWithHash(_creator, _metaData, replaced);
        }

        public override bool Equals(object obj)
        {
            FactoryWithHash that = obj as FactoryWithHash;
            return null != that && Equals(_metaData, that._metaData) && Equals(Arguments, that.Arguments);
        }

        public override int GetHashCode()
        {
            return MakeHashCode(_metaData, Arguments);
        }

        private static readonly object _mutex = new object();
        private static readonly Dictionary<Type, string> _standardNames = new Dictionary<Type, string>();
        const string ARGUMENTS = "ARGUMENTS";

        /// <summary>
        /// Lets factories of this node type be saved and read back. The type needs a constructor
        /// that takes the arguments as one object (it may be private).
        /// </summary>
        public static void RegisterStandardDecoder(Type nodeType)
        {
            ConstructorInfo constructor = nodeType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(object) }, null);
            if (null == constructor)
                throw new ArgumentException(nodeType.FullName + " has no constructor taking the arguments.");
            string name = "FACTORY:" + nodeType.FullName;
            lock (_mutex)
                _standardNames[nodeType] = name;
            DataNode.Creator creator = delegate(object arguments) { return (DataNode)constructor.Invoke(new object[] { arguments }); };
            XmlSerializer.RegisterDecoder(name, delegate(XmlElement body)
            {
                XmlElement arguments = XmlHelper.Node(body, ARGUMENTS);
                return new FactoryWithHash(creator, nodeType, null == arguments ? null : XmlSerializer.Decode(arguments));
            });
        }

        public void Encode(XmlElement body)
        {
            string name = null;
            Type type = _metaData as Type;
            lock (_mutex)
                if (null != type)
                    _standardNames.TryGetValue(type, out name);
            if (null == name)
                throw new ArgumentException("No standard decoder for " + _metaData);
            XmlHelper.SetProperty(body, "TYPE", name);
            XmlSerializer.Encode(Arguments, XmlHelper.NewNode(body, ARGUMENTS));
        }
    }
}
