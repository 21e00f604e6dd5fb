/*
 * Holds a fixed, ordered list of objects that compares and hashes by its items, so two lists built
 * from equal items act as the same key. ReplaceWith walks the items and swaps each place holder,
 * factory or nested list for its filled form. It returns this same instance when nothing changes.
 * Encode writes each item under an ITEM element, and Decode, registered by XmlSerializerInit
 * together with the place holder's encoder and decoder, rebuilds the list in the same order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A fixed list of values (often factories) that compares by its items, so it can be the
    /// arguments of a FactoryWithHash. ReplaceWith fills the place holders inside it.
    /// </summary>
    [XmlSerializerInit("STATIC_LIST")]
    public sealed class StaticList : IEnumerable<object>, XmlSerializer.Self
    {
        private readonly object[] _items;

        private StaticList(object[] items)
        {
            _items = items;
        }

        public static StaticList Create(params object[] items)
        {
            // The copy keeps a caller that later changes its own array, possibly the one passed as
            // params, from changing this list and its hash.
            return new StaticList((object[])items.Clone());
        }

        public object this[int index]
        {
            get { return _items[index]; }
        }

        public int Count
        {
            get { return _items.Length; }
        }

        /// <summary>
        /// Fills a place holder, or the place holders inside a factory or a list; anything else is
        /// returned as it is.
        /// </summary>
        public static object ReplaceItem(object item, Dictionary<string, object> replacements)
        {
            DataNode.PlaceHolder placeHolder = item as DataNode.PlaceHolder;
            object value;
            if (null != placeHolder)
                return (null != replacements && replacements.TryGetValue(placeHolder.Key, out value)) ? value : item;
            if (item is DataNode.Factory)
                return ((DataNode.Factory)item).ReplaceWith(replacements);
            if (item is StaticList)
                return ((StaticList)item).ReplaceWith(replacements);
            return item;
        }

        public StaticList ReplaceWith(Dictionary<string, object> replacements)
        {
            object[] replaced = _items.Select(item => ReplaceItem(item, replacements)).ToArray();
            // SequenceEqual compares with each item's Equals, so a list whose items all came back
            // equal is returned as itself rather than copied.
            return replaced.SequenceEqual(_items) ? this : new StaticList(replaced);
        }

        public override bool Equals(object obj)
        {
            StaticList that = obj as StaticList;
            // Order counts: lists holding the same items in another order are not equal, which
            // matches MakeHashCode over the same array.
            return null != that && _items.SequenceEqual(that._items);
        }

        public override int GetHashCode()
        {
            return DataNode.Factory.MakeHashCode(_items);
        }

        public IEnumerator<object> GetEnumerator()
        {
            return ((IEnumerable<object>)_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        const string TYPE = "STATIC_LIST";
        const string ITEM = "ITEM";

        public void Encode(XmlElement body)
        {
            XmlHelper.SetProperty(body, "TYPE", TYPE);
            foreach (object item in _items)
                XmlSerializer.Encode(item, XmlHelper.NewNode(body, ITEM));
        }

        static void XmlSerializerInit()
        {
            // Place holders are registered here as well so that ones inside a list survive an
            // encode and decode round trip.
            XmlSerializer.RegisterDecoder(TYPE, Decode);
            XmlSerializer.RegisterDecoder("PLACE_HOLDER", body => new DataNode.PlaceHolder(XmlHelper.Property(body, "KEY", "")));
            XmlSerializer.RegisterEncoder(typeof(DataNode.PlaceHolder), (toEncode, body) =>
            {
                XmlHelper.SetProperty(body, "TYPE", "PLACE_HOLDER");
                XmlHelper.SetProperty(body, "KEY", ((DataNode.PlaceHolder)toEncode).Key);
            });
        }

        static object Decode(XmlElement body)
        {
            List<object> items = new List<object>();
            foreach (XmlNode child in body.ChildNodes)
                if (child is XmlElement && child.Name == ITEM)
                    items.Add(XmlSerializer.Decode((XmlElement)child));
            // No copy is needed here because the array is new and nothing else holds it.
            return new StaticList(items.ToArray());
        }
    }
}
