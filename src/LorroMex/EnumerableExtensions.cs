using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroMex
{
   /// <summary>
   /// Extension helpers over IEnumerable&lt;T&gt;. Methods built on iterators or Concat are lazy
   /// and run nothing until enumerated; ForEach, LockShallowCopy and the Enumerate overloads run at
   /// once.
   /// </summary>
   public static class EnumerableExtensions
   {
       #region Public Methods
       /// <summary>
      /// Appends a single non enumerable item to the to the tail of an enumerable
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="item"></param>
      /// <returns>enumerable extended with item</returns>
      public static IEnumerable<T> Append<T>(this IEnumerable<T> enumerable, T item)
      {
         // Concat is deferred and leaves the source untouched, so the item appears only when the
         // result is enumerated.
         return enumerable.Concat(new[] { item });
      }

      /// <summary>
      /// Returns the maximum value in an enumerable, or a default value if the enumerable is empty.
      /// </summary>
      /// <typeparam name="TSource"></typeparam>
      /// <typeparam name="TMax"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="selector"></param>
      /// <param name="defaultValue"></param>
      /// <returns></returns>
      public static TMax MaxOrDefault<TSource, TMax>(this IEnumerable<TSource> enumerable, Func<TSource, TMax> selector, TMax defaultValue)
      {
         // Any() starts one enumeration and Select/Max starts another, so the source must be safe
         // to enumerate twice.
         if (!enumerable.Any())
            return defaultValue;
         // Reached only for a non-empty source, where Max returns a value instead of failing on
         // empty input.
         return enumerable.Select(selector).Max();
      }

      /// <summary>
      /// Returns the minimum value in an enumerable, or a default value if the enumerable is empty.
      /// </summary>
      /// <typeparam name="TSource"></typeparam>
      /// <typeparam name="TMax"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="selector"></param>
      /// <param name="defaultValue"></param>
      /// <returns></returns>
      public static TMax MinOrDefault<TSource, TMax>(this IEnumerable<TSource> enumerable, Func<TSource, TMax> selector, TMax defaultValue)
      {
         if (!enumerable.Any())
            return defaultValue;
         return enumerable.Select(selector).Min();
      }

      /// <summary>
      /// Converts an enumerable of tuples into a dictionary keyed on the first element in the tuple.
      /// </summary>
      /// <typeparam name="TKey"></typeparam>
      /// <typeparam name="TValue"></typeparam>
      /// <param name="enumerable"></param>
      /// <returns></returns>
      public static Dictionary<TKey, TValue> TupleToDictionary<TKey, TValue>(this IEnumerable<Tuple<TKey, TValue>> enumerable) =>
         enumerable.ToDictionary(t => t.Item1, t => t.Item2);

      /// <summary>
      /// Converts an enumerable of tuples into a dictionary keyed on the first element in the tuple, using selectors for the keys and values in the dictionary.
      /// </summary>
      /// <typeparam name="TKey"></typeparam>
      /// <typeparam name="TValue"></typeparam>
      /// <typeparam name="T1"></typeparam>
      /// <typeparam name="T2"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="keySelector"></param>
      /// <param name="valueSelector"></param>
      /// <returns></returns>
      public static Dictionary<TKey, TValue> TupleToDictionary<TKey, TValue, T1, T2>(this IEnumerable<Tuple<T1, T2>> enumerable, Func<T1, TKey> keySelector, Func<T2, TValue> valueSelector) =>
         enumerable.ToDictionary(t => keySelector(t.Item1), t => valueSelector(t.Item2));

      /// <summary>
      /// Splits an enumerable into enumerables of the provided size.
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="count"></param>
      /// <returns></returns>
      public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> enumerable, int count)
      {
         // Splits lazily into consecutive chunks, e.g. five items with count 2 give [a,b], [c,d],
         // [e]. The enumerator is disposed when the consumer finishes or disposes the outer
         // sequence.
         using (var enumerator = enumerable.GetEnumerator())
         {
            // Created only when an item arrives, so an empty source, or one that is an exact
            // multiple of count, yields no empty trailing batch.
            List<T> list = null;
            while(enumerator.MoveNext())
            {
               if(list == null)
                  list = new List<T>();

               list.Add(enumerator.Current);

               if(list.Count == count)
               {
                  yield return list;
                  // Each yielded list now belongs to the consumer, so a fresh list is started
                  // instead of clearing this one, which would change batches already handed out.
                  list = null;
               }
            }

            // Yields the final partial batch, holding fewer than count items.
            if(list != null && list.Any())
               yield return list;
         }
      }

      /// <summary>
      /// Enumerates over an enumerator, ultimately calling Dispose on the enumerator when finished.
      /// </summary>
      /// <typeparam name="TIn"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="action"></param>
      public static void Enumerate<TIn>(this IEnumerable<TIn> enumerable, Action<IEnumerator<TIn>> action)
      {
         // The action gets the raw enumerator and must call MoveNext itself. Dispose runs when the
         // action returns or throws.
         using(var enumerator = enumerable.GetEnumerator())
            action(enumerator);
      }

      /// <summary>
      /// Enumerates over an enumerator, ultimately calling Dispose on the enumerator when finished.
      /// </summary>
      /// <typeparam name="TIn"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="action"></param>
      /// <returns></returns>
      public static TOut Enumerate<TIn, TOut>(this IEnumerable<TIn> enumerable, Func<IEnumerator<TIn>, TOut> action)
      {
         // The enumerator is disposed as soon as the action returns, so the result must not be a
         // lazy sequence that still reads from it.
         using(var enumerator = enumerable.GetEnumerator())
            return action(enumerator);
      }

      /// <summary>
      /// Enumerates over an enumerable and produces another enumerable with the transformation defined by the provided state function, in a fashion reminiscent of a fold.
      /// </summary>
      /// <typeparam name="TIn"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <typeparam name="TState"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="selector"></param>
      /// <param name="initialState"></param>
      /// <returns></returns>
      public static IEnumerable<TOut> Scan<TIn, TOut, TState>(this IEnumerable<TIn> enumerable, Func<TIn, TState, (TOut result, TState state)> selector,
         TState initialState = default(TState))
      {
         // Like Select with state carried between items, one output per input. E.g. the selector
         // (x, s) => (x + s, x + s) with state 0 turns 1, 2, 3 into 1, 3, 6.
         using(var enumerator = enumerable.GetEnumerator())
         {
            // When no state is passed, this starts at default(TState).
            var state = initialState;
            while (enumerator.MoveNext())
            {
               var res = selector(enumerator.Current, state);
               // The state from this item is the one handed to the selector for the next item.
               state = res.state;
               yield return res.result;
            }
         }
      }

      /// <summary>
      /// Creates an <see cref="IEnumerable{T}"/> with the specified collection of values.
      /// </summary>
      /// <typeparam name="T">The type from which to return an enumerable.</typeparam>
      /// <param name="values">The values with which the enumerable should be constructed.</param>
      /// <returns>The enumerable from which the specified values can be enumerated.</returns>
      public static IEnumerable<T> CreateEnumerable<T>(this T[] values)
      {
         // Returns the array itself, not a copy, so changes made through the caller's array show
         // up in the result.
         return values;
      }

      /// <summary>
      /// Same as Linq.FirstOrDefault, except it returns a nullable struct (thus preventing issues with "default").
      /// Additionally, it removes the "default" option, since that kind of doesn't make sense for a nullable type.
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="predicate"></param>
      /// <returns></returns>
      public static T? FirstOrNullable<T>(this IEnumerable<T> enumerable, Predicate<T> predicate) where T : struct =>
         enumerable.Cast<T?>().FirstOrDefault(v => predicate(v.Value));

      /// <summary>
      /// Returns an enumerable that will invoke the provided action when the the enumeration has been completed, regardless of whether the enumeration was successful.
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="cleanupAction"></param>
      /// <returns></returns>
      public static IEnumerable<T> Cleanup<T>(this IEnumerable<T> enumerable, Action cleanupAction)
      {
         try
         {
            foreach (var item in enumerable)
               yield return item;
         }
         finally
         {
            // Runs when the enumeration ends, whether it completes, stops early or throws, and
            // again on each enumeration of the result.
            cleanupAction();
         }
      }

      /// <summary>
      /// Runs a lambda for each item in a collection.
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="action"></param>
      public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
      {
         // Eager: the action runs for every item before this returns, unlike the deferred LINQ
         // operators.
         foreach (var item in enumerable)
            action(item);
      }

      /// <summary>
      /// Returns a shallow array copy of an enumerable, inside a lock.
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="enumerable"></param>
      /// <param name="lockObject"></param>
      /// <returns></returns>
      public static T[] LockShallowCopy<T>(this IEnumerable<T> enumerable, object lockObject)
      {
         // The lock is held only while ToArray copies. It keeps out only code that locks the same
         // object, and the returned array is a snapshot that later changes do not reach.
         lock (lockObject)
            return enumerable.ToArray();
      }
      #endregion // Public Methods
   }
}
