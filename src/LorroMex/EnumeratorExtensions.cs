using System.Collections.Generic;

namespace LorroMex
{
   /// <summary>
   /// Each call advances the enumerator by one item. With TakeOrNull a null element in the sequence
   /// cannot be told apart from the end of the sequence.
   /// </summary>
   public static class EnumeratorExtensions
   {
      /// <summary>
      /// Gets the next object in the enumerator, or null if there is no next item.
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="enumerator"></param>
      /// <returns></returns>
      public static T TakeOrNull<T>(this IEnumerator<T> enumerator) where T : class =>
         enumerator.MoveNext() ? enumerator.Current : null;

      /// <summary>
      /// Gets the next object in the enumerator, or null if there is no next item.
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="enumerator"></param>
      /// <returns></returns>
      public static T? TakeOrNull2<T>(this IEnumerator<T> enumerator) where T : struct =>
         enumerator.MoveNext() ? enumerator.Current : new T?();
   }
}
