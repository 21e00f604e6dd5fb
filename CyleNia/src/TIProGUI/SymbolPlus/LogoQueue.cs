/*
 * Keeps a first-in, first-out queue keyed by string, where each key is queued at most once and a
 * queued key can be moved to the front. A linked list holds the order and a dictionary maps each
 * key to its node, which keeps every operation constant time per key. Every method updates the
 * list and the dictionary together. The queue does no locking of its own.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.SymbolPlus
{
    public sealed class LogoQueue<T>
    {
        readonly LinkedList<KeyValuePair<string, T>> _order = new LinkedList<KeyValuePair<string, T>>();
        readonly Dictionary<string, LinkedListNode<KeyValuePair<string, T>>> _nodes
            = new Dictionary<string, LinkedListNode<KeyValuePair<string, T>>>(StringComparer.Ordinal);

        public int Count => _nodes.Count;
        public bool Contains(string key) => _nodes.ContainsKey(key);

        public void Enqueue(string key, T item, bool atFront = false)
        {
            // Enqueueing a key that is already queued keeps the first item and its position,
            // unless atFront moves it up.
            if (_nodes.TryGetValue(key, out LinkedListNode<KeyValuePair<string, T>> existing))
            {
                if (atFront) MoveToFront(existing);
                return;
            }
            var value = new KeyValuePair<string, T>(key, item);
            _nodes[key] = atFront ? _order.AddFirst(value) : _order.AddLast(value);
        }

        public void Prioritize(IEnumerable<string> keys)
        {
            if (keys == null) return;
            var nodes = new List<LinkedListNode<KeyValuePair<string, T>>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Null, repeated or unqueued keys are skipped.
            foreach (string key in keys)
                if (key != null && seen.Add(key) && _nodes.TryGetValue(key, out LinkedListNode<KeyValuePair<string, T>> node))
                    nodes.Add(node);
            // Earlier keys end up nearest the front.
            for (int i = nodes.Count - 1; i >= 0; i--) MoveToFront(nodes[i]);
        }

        public bool TryDequeue(out T item)
        {
            LinkedListNode<KeyValuePair<string, T>> first = _order.First;
            if (first == null) { item = default(T); return false; }
            _order.RemoveFirst();
            _nodes.Remove(first.Value.Key);
            item = first.Value.Value;
            return true;
        }

        void MoveToFront(LinkedListNode<KeyValuePair<string, T>> node)
        {
            if (ReferenceEquals(_order.First, node)) return;
            _order.Remove(node); _order.AddFirst(node);
        }
    }
}
