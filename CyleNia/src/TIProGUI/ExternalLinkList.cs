using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AxCyleNiaGenericConnector3Proj1;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The external links of the External Linking window, in the order they were added. Each link's
    /// connector control lives on the control given to ControlForm.
    /// </summary>
    public class ExternalLinkList
    {
        private readonly List<ExternalLinkItem> _items = new List<ExternalLinkItem>();
        private Control _host;

        /// <summary>
        /// Where the connector controls are placed; connectors made before this are moved there.
        /// </summary>
        public void ControlForm(Control host)
        {
            _host = host;
            foreach (ExternalLinkItem item in _items)
                Place(item.Connector);
        }

        private void Place(AxCyleNiaGenericConnector3X connector)
        {
            if (null != _host && connector.Parent != _host)
            {
                connector.Visible = false;
                _host.Controls.Add(connector);
            }
        }

        public int Count()
        {
            return _items.Count;
        }

        public ExternalLinkItem Items(int index)
        {
            return _items[index];
        }

        /// <summary>
        /// The position of the link with this name, or -1.
        /// </summary>
        public int IndexOf(string name)
        {
            return _items.FindIndex(item => item.Name == name);
        }

        public void SetLinkItem(int index, ExternalLinkItem item)
        {
            _items[index] = item;
        }

        /// <summary>
        /// The link with this name; a new one, with a new connector, when there is none yet. The
        /// translation name is only used for a new link.
        /// </summary>
        public ExternalLinkItem Add(string name, string symbolTranslationName)
        {
            int index = IndexOf(name);
            if (index >= 0)
                return _items[index];
            ExternalLinkItem item = new ExternalLinkItem
            {
                Name = name,
                SymbolTranslationName = symbolTranslationName,
                Connector = new AxCyleNiaGenericConnector3X()
            };
            Place(item.Connector);
            _items.Add(item);
            return item;
        }

        public void Remove(string name)
        {
            int index = IndexOf(name);
            if (index < 0)
                return;
            Dispose(_items[index]);
            _items.RemoveAt(index);
        }

        public void Clear()
        {
            foreach (ExternalLinkItem item in _items)
                Dispose(item);
            _items.Clear();
        }

        private static void Dispose(ExternalLinkItem item)
        {
            if (null != item.Connector.Parent)
                item.Connector.Parent.Controls.Remove(item.Connector);
            item.Connector.Dispose();
        }
    }
}
