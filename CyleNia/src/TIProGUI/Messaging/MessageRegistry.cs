using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>The message sources the program has; Changed fires when one is added or replaced.</summary>
    public static class MessageRegistry
    {
        private static readonly object _lock = new object();
        private static readonly List<MessageSource> _sources = new List<MessageSource>();

        public static event Action Changed;

        /// <summary>A copy of the registered sources, in the order they were registered.</summary>
        public static IReadOnlyList<MessageSource> Sources
        {
            get { lock (_lock) return _sources.ToList(); }
        }

        /// <summary>Adds a source; one with the same id replaces the earlier one.</summary>
        public static void Register(MessageSource source)
        {
            if (source == null || string.IsNullOrEmpty(source.Id)) return;
            lock (_lock)
            {
                int i = _sources.FindIndex(s => s.Id == source.Id);
                if (i >= 0) _sources[i] = source;
                else _sources.Add(source);
            }
            Action changed = Changed;
            if (changed != null) changed();
        }

        /// <summary>The source with this id, or null.</summary>
        public static MessageSource Find(string id)
        {
            lock (_lock) return _sources.FirstOrDefault(s => s.Id == id);
        }
    }
}
