using System;

namespace LorroMex
{
   /// <summary>
   /// Maybe-style helpers for Nullable&lt;T&gt;. When the input has no value, each returns an empty
   /// nullable (MapToObject returns null) and never calls its delegate. And returns other only when
   /// val has a value. Or with a T? returns val when it is set, else other. Or with a plain T
   /// always unwraps to a non-nullable value. FlatMap's delegate may return an empty result itself,
   /// while Map wraps whatever its delegate returns. The three-argument FlatMap calls proc only
   /// when both inputs have values. For example, FlatMap((a, b) =&gt; a + b, 2, 3) gives 5, but
   /// gives null if either input is null.
   /// </summary>
   public static class NullableExtensions
   {
      /// <summary>
      /// Returns other if val has a value, evalutes to return default(T) otherwise.
      /// </summary>
      /// <remarks>
      /// This is primarily to seemlessly chain extension methods together during Maybe Monad chains.
      /// </remarks>
      /// <typeparam name="T"></typeparam>
      /// <param name="val"></param>
      /// <param name="other"></param>
      /// <returns>other, if val has a value, else default(T)</returns>
      public static T? And<T>(this T? val, T? other) where T : struct =>
          val.HasValue ? other : default(T?);

      /// <summary>
      /// Allows the chaining of nullable + privimitive types.
      /// </summary>
      /// <typeparam name="TIn"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="val"></param>
      /// <param name="proc"></param>
      /// <returns></returns>
      public static TOut? FlatMap<TIn,TOut>(this TIn? val, Func<TIn,TOut?> proc)
         where TIn : struct
         where TOut : struct =>
         val.HasValue ? proc(val.Value) : default(TOut?);

      /// <summary>
      /// Allows the chaining of nullable <see cref="T:Nullable{TIn}"/> types.
      /// </summary>
      /// <typeparam name="TIn"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="val"></param>
      /// <param name="proc"></param>
      /// <returns></returns>
      public static TOut MapToObject<TIn, TOut>(this TIn? val, Func<TIn, TOut> proc)
          where TIn : struct
          where TOut : class =>
          val.HasValue ? proc(val.Value) : default(TOut);

      /// <summary>
      /// Allows the chaining of nullable <see cref="T:Nullable{TIn}"/> types.
      /// </summary>
      /// <typeparam name="TIn"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="val"></param>
      /// <param name="proc"></param>
      /// <returns></returns>
      public static TOut? Map<TIn, TOut>(this TIn? val, Func<TIn, TOut> proc)
          where TIn : struct
          where TOut : struct =>
          val.HasValue ? new TOut?(proc(val.Value)) : default(TOut?);

      /// <summary>
      /// Returns this object if it has a value, otherwise returns other.
      /// </summary>
      /// <remarks>
      /// This is primarily to seemlessly chain extension methods together during Maybe Monad chains.
      /// </remarks>
      /// <typeparam name="T"></typeparam>
      /// <param name="val"></param>
      /// <param name="other"></param>
      /// <returns>this, if this has a value, else other</returns>
      public static T? Or<T>(this T? val, T? other) where T : struct =>
         val.HasValue ? val : other;

      /// <summary>
      /// Returns the value of the nullable if it has a value, else returns other
      /// </summary>
      /// <remarks>
      /// This is primarily to seemlessly chain extension methods together during Maybe Monad chains.
      /// </remarks>
      /// <typeparam name="T"></typeparam>
      /// <param name="val"></param>
      /// <param name="other"></param>
      /// <returns>returns the value if the nullable has a value, else other</returns>
      public static T Or<T>(this T? val, T other) where T : struct =>
         val.HasValue ? val.Value : other;

      /// <summary>
      /// Allows the chaining of multiple nullable + primitive value types.
      /// </summary>
      /// <typeparam name="TIn1"></typeparam>
      /// <typeparam name="TIn2"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="proc"></param>
      /// <param name="val1"></param>
      /// <param name="val2"></param>
      /// <returns></returns>
      public static TOut? FlatMap<TIn1, TIn2, TOut>(Func<TIn1, TIn2, TOut> proc, TIn1? val1, TIn2? val2)
         where TIn1 : struct
         where TIn2 : struct
         where TOut : struct =>
         FlatMap(val1, a => FlatMap(val2, b => new TOut?(proc(a, b))));
   }
}
