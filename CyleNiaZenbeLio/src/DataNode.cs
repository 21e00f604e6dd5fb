using System;
using System.Collections.Generic;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A live value that others can watch. Nodes are made by a Factory and shared: every Find on
    /// equal factories gives the same node, and the node lives until the last Link to it is
    /// released. A node watches other nodes through links it keeps with AddAutoLink; they are
    /// released with it.
    /// </summary>
    public abstract class DataNode
    {
        /// <summary>
        /// Makes a node from the arguments its factory was given.
        /// </summary>
        public delegate DataNode Creator(object arguments);

        /// <summary>
        /// A named hole in a factory, filled at run time (for example with the row's symbol) by
        /// Factory.ReplaceWith.
        /// </summary>
        public sealed class PlaceHolder
        {
            public static readonly PlaceHolder SYMBOL = new PlaceHolder("SYMBOL");

            public string Key { get; private set; }

            public PlaceHolder(string key)
            {
                Key = key;
            }

            public override bool Equals(object obj)
            {
                PlaceHolder that = obj as PlaceHolder;
                return null != that && that.Key == Key;
            }

            public override int GetHashCode()
            {
                return Key.GetHashCode();
            }
        }

        /// <summary>
        /// One watcher's hold on a node. Release stops the calls and lets the node go when no one
        /// else holds it.
        /// </summary>
        public class Link
        {
            private DataNode _node;
            private readonly Action _onChange;

            internal Link(DataNode node, Action onChange)
            {
                _node = node;
                _onChange = onChange;
            }

            internal void Changed()
            {
                if (null != _onChange)
                    _onChange();
            }

            public void Release()
            {
                DataNode node;
                lock (_mutex)
                {
                    node = _node;
                    _node = null;
                }
                if (null != node)
                    node.RemoveLink(this);
            }
        }

        /// <summary>
        /// Says how to make a node. Equal factories share one node.
        /// </summary>
        public abstract class Factory
        {
            /// <summary>
            /// What kind of node this makes (the node's type for a FactoryWithHash).
            /// </summary>
            public abstract object MetaData { get; }

            protected abstract DataNode Create();

            /// <summary>
            /// A copy with every PlaceHolder found in the replacements filled in; this factory if
            /// there is nothing to fill.
            /// </summary>
            public virtual Factory ReplaceWith(Dictionary<string, object> replacements)
            {
                return this;
            }

            /// <summary>
            /// Finds or makes the node and starts watching it. onChange (may be null) is called
            /// after each change of the node's Value.
            /// </summary>
            public Link Find(out DataNode node, Action onChange)
            {
                bool created = false;
                lock (_mutex)
                {
                    if (!_live.TryGetValue(this, out node))
                    {
                        node = Create();
                        node._factory = this;
                        _live[this] = node;
                        created = true;
                    }
                    Link link = new Link(node, onChange);
                    node._links.Add(link);
                    if (created)
                        node.Start();
                    return link;
                }
            }

            public Link Find(out DataNode node)
            {
                return Find(out node, null);
            }

            public static int MakeHashCode(params object[] items)
            {
                int result = 17;
                foreach (object item in items)
                    result = result * 31 + (null == item ? 0 : item.GetHashCode());
                return result;
            }
        }

        private static readonly object _mutex = new object();
        private static readonly Dictionary<Factory, DataNode> _live = new Dictionary<Factory, DataNode>();

        private Factory _factory;
        private readonly List<Link> _links = new List<Link>();
        private readonly List<Link> _autoLinks = new List<Link>();
        private object _value;

        /// <summary>
        /// The current value. Setting a different value tells every watcher.
        /// </summary>
        public object Value
        {
            get { return _value; }
            protected set
            {
                if (Equals(_value, value))
                    return;
                _value = value;
                Link[] links;
                lock (_mutex)
                    links = _links.ToArray();
                foreach (Link link in links)
                    link.Changed();
            }
        }

        /// <summary>
        /// Called once after the node is shared, for nodes that start work (a subscription).
        /// </summary>
        protected virtual void Start()
        {
        }

        /// <summary>
        /// Called once when the last watcher let go.
        /// </summary>
        protected virtual void Stop()
        {
        }

        /// <summary>
        /// Keeps a link to another node; it is released when this node is.
        /// </summary>
        protected Link AddAutoLink(Link link)
        {
            lock (_mutex)
                _autoLinks.Add(link);
            return link;
        }

        private void RemoveLink(Link link)
        {
            Link[] autoLinks = null;
            lock (_mutex)
            {
                _links.Remove(link);
                if (_links.Count > 0)
                    return;
                if (null != _factory)
                    _live.Remove(_factory);
                autoLinks = _autoLinks.ToArray();
                _autoLinks.Clear();
            }
            Stop();
            foreach (Link autoLink in autoLinks)
                autoLink.Release();
        }
    }
}
