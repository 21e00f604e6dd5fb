using System;
using System.Collections.Generic;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The live values of a list of factories, in the list's order. A null factory gives a null
    /// value. OnChange is raised when any of the values changes; Release lets all of them go.
    /// </summary>
    public class DataNodeList
    {
        private readonly DataNode[] _nodes;
        private readonly List<DataNode.Link> _links = new List<DataNode.Link>();

        public event Action OnChange;

        /// <summary>
        /// Set when the list could not be built; the viewer shows it instead of the values.
        /// </summary>
        public string ErrorMessage { get; private set; }

        private DataNodeList(StaticList factories)
        {
            _nodes = new DataNode[factories.Count];
            try
            {
                for (int i = 0; i < factories.Count; i++)
                {
                    DataNode.Factory factory = factories[i] as DataNode.Factory;
                    if (null != factory)
                        _links.Add(factory.Find(out _nodes[i], Changed));
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        public static DataNodeList Create(StaticList factories)
        {
            return new DataNodeList(factories);
        }

        private void Changed()
        {
            Action onChange = OnChange;
            if (null != onChange)
                onChange();
        }

        public int Count
        {
            get { return _nodes.Length; }
        }

        public object this[int index]
        {
            get
            {
                DataNode node = _nodes[index];
                return null == node ? null : node.Value;
            }
        }

        /// <summary>
        /// The value as a number, or null when it is not one.
        /// </summary>
        public double? GetDouble(int index)
        {
            object value = this[index];
            if (value is double)
                return (double)value;
            if (value is int || value is long || value is float || value is decimal)
                return Convert.ToDouble(value);
            return null;
        }

        public void Release()
        {
            foreach (DataNode.Link link in _links)
                link.Release();
            _links.Clear();
        }
    }
}
