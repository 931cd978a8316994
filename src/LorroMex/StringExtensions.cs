/*
 * Null-tolerant, case-insensitive string checks and a guarded list removal.
 */
using System;
using System.Collections.Generic;

namespace LorroMex
{
	public static class StringExtensions
	{
		public static bool ContainsIgnoreCase(this string text, string value)
		{
			// Null on either side gives false; an empty value gives true, since IndexOf finds it
			// at 0.
			return text != null && value != null && text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public static bool EqualsIgnoreCase(this string text, string value)
		{
			// Two nulls compare equal; one null against text does not.
			return string.Equals(text, value, StringComparison.OrdinalIgnoreCase);
		}
	}

	public static class ListExtensions
	{
		public static bool TryRemove<T>(this IList<T> list, T item)
		{
			// Returns false for a null or read-only list; otherwise only the first matching item
			// is removed.
			return list != null && !list.IsReadOnly && list.Remove(item);
		}
	}
}
