/*
 * Least-recently-used cache: a dictionary finds each key's node in a linked list kept in recency
 * order, most recent first. A hit moves the node to the front. A miss asks the loader and stores a
 * non-null result through Override, which trims from the back once the count exceeds capacity.
 */
using System;
using System.Collections.Generic;

namespace LorroMex.Caching
{
	public class LruCache<TKey, TValue>
	{
		private readonly Func<TKey, TValue> _loader;
		private readonly int _capacity;
		private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _entries = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
		private readonly LinkedList<KeyValuePair<TKey, TValue>> _order = new LinkedList<KeyValuePair<TKey, TValue>>();

		public LruCache(Func<TKey, TValue> loader, int capacity)
		{
			if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
			_loader = loader;
			_capacity = capacity;
		}

		public bool TryGetValue(TKey key, out TValue value)
		{
			if (_entries.TryGetValue(key, out var node))
			{
				_order.Remove(node);
				_order.AddFirst(node);
				value = node.Value.Value;
				return true;
			}

			// A null loader or a null result returns false and caches nothing. For value types the
			// null test never holds, so a default value is cached.
			value = _loader != null ? _loader(key) : default(TValue);
			if (value == null) return false;
			Override(key, value);
			return true;
		}

		public void Override(TKey key, TValue value)
		{
			Invalidate(key);
			_entries[key] = _order.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
			// Example: with capacity 2 holding B, A, adding C leaves C, B and drops A.
			while (_entries.Count > _capacity)
			{
				_entries.Remove(_order.Last.Value.Key);
				_order.RemoveLast();
			}
		}

		public void Invalidate(TKey key)
		{
			if (!_entries.TryGetValue(key, out var node)) return;
			_order.Remove(node);
			_entries.Remove(key);
		}

		public void InvalidateAll()
		{
			_entries.Clear();
			_order.Clear();
		}
	}
}
