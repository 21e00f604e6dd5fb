using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.DockV2
{
    /// <summary>
    /// One line in the "add" menu of a new-window.
    /// </summary>
    public sealed class DockAddItem
    {
        // Null when the text is simply the key.
        private readonly Func<string> _text;

        public DockAddItem(string text, Action<MainDockForm> addTo)
        {
            Key = text;
            AddTo = addTo;
        }

        public DockAddItem(string key, Func<string> text, Action<MainDockForm> addTo)
        {
            Key = key;
            _text = text;
            AddTo = addTo;
        }

        public string Key { get; }

        public string Text
        {
            get { return _text == null ? Key : _text(); }
        }
        public Action<MainDockForm> AddTo { get; }
    }

    /// <summary>
    /// Extension point for "Add" on a new-window.
    /// </summary>
    public static class DockAddMenu
    {
        /// <summary>
        /// This list is live and shared: later Register or Clear calls change what a caller already
        /// holds.
        /// </summary>
        public static IReadOnlyList<DockAddItem> Items { get { return Registered; } }

        public static Action<MainDockForm> AddChannelBar { get; set; }

        /// <remarks>
        /// Replaces any item with the same text.
        /// </remarks>
        public static void Register(string text, Action<MainDockForm> addTo)
        {
            if (string.IsNullOrEmpty(text))
            {
                throw new ArgumentException("an item needs a name", "text");
            }
            if (addTo == null)
            {
                throw new ArgumentNullException("addTo");
            }
            // Keys are compared by ordinal equality, so names differing only in case are kept as
            // separate items.
            Registered.RemoveAll(delegate(DockAddItem i) { return i.Key == text; });
            Registered.Add(new DockAddItem(text, addTo));
        }

        /// <remarks>
        /// <paramref name="text"/> is a callback so the shown name is read each
        /// time it is asked for. Replaces any item with the same key.
        /// </remarks>
        public static void Register(string key, Func<string> text, Action<MainDockForm> addTo)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("an item needs a key", "key");
            }
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }
            if (addTo == null)
            {
                throw new ArgumentNullException("addTo");
            }
            Registered.RemoveAll(delegate(DockAddItem i) { return i.Key == key; });
            Registered.Add(new DockAddItem(key, text, addTo));
        }

        /// <summary>
        /// Clearing also drops AddChannelBar, which is set separately from the item list.
        /// </summary>
        public static void Clear()
        {
            Registered.Clear();
            AddChannelBar = null;
        }

        private static readonly List<DockAddItem> Registered = new List<DockAddItem>();
    }
}
