using System;

namespace LorroMex
{
   /// <summary>
   /// Apart from ThrowIfNull these are plain static methods, not extensions, so they are called as
   /// ObjectExtensions.Name(obj, ...).
   /// </summary>
   public static class ObjectExtensions
   {
       #region Public Methods
       /// <summary>
       /// proc runs only for a non-null obj. For a non-nullable value-type TIn the check is always
       /// true, so proc always runs.
       /// </summary>
       public static TOut NullableFlatMap1<TIn, TOut>(TIn obj, Func<TIn, TOut> proc)
         where TOut : class =>
         obj != null ? proc(obj) : default(TOut);

      /// <summary>
      /// The result of proc is passed through as is, so it can be empty even for a non-null obj.
      /// </summary>
      public static TOut? NullableFlatMap2<TIn, TOut>(TIn obj, Func<TIn, TOut?> proc)
         where TOut : struct =>
         obj != null ? proc(obj) : default(TOut?);

      /// <summary>
      /// On non-null obj invokes some(obj), on null invokes none();
      /// </summary>
      /// <typeparam name="TObj"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="obj"></param>
      /// <param name="some"></param>
      /// <param name="none"></param>
      /// <returns></returns>
      public static TOut NullableMatch<TObj, TOut>(TObj obj, Func<TObj, TOut> some, Func<TOut> none) =>
         obj != null ? some(obj) : none();

      /// <summary>
      /// On non-null obj invokes some(), on null invokes none();
      /// </summary>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="obj"></param>
      /// <param name="some"></param>
      /// <param name="none"></param>
      /// <returns></returns>
      public static TOut NullableMatchNoArg<TOut>(object obj, Func<TOut> some, Func<TOut> none) =>
         obj != null ? some() : none();

      /// <summary>
      /// On non-null obj invokes some(obj), on null invokes none().
      /// </summary>
      /// <typeparam name="TObj"></typeparam>
      /// <param name="obj"></param>
      /// <param name="some"></param>
      /// <param name="none"></param>
      public static void NullableMatchVoid<TObj>(TObj obj, Action<TObj> some, Action none)
      {
         // Exactly one of the two delegates runs.
         if(obj != null)
            some(obj);
         else
            none();
      }

      /// <summary>
      /// On non-null obj invokes proc(obj), else evalutes to return default(TOut)
      /// This method is used to seemlessly chain extension methods together during "Maybe Monad" chains.
      /// </summary>
      /// <typeparam name="TObj"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="obj"></param>
      /// <param name="proc"></param>
      /// <returns>proc(obj), if obj is non-null, else default(TOut)</returns>
      public static TOut? NullableMap2<TObj, TOut>(TObj obj, Func<TObj, TOut> proc)
         where TOut : struct =>
         obj != null ? new TOut?(proc(obj)) : default(TOut?);

      /// <summary>
      /// Returns obj if it is non-null, otherwise returns other.
      /// </summary>
      /// <remarks>
      /// This is simply an extension that allows seemless chaining during "Maybe Monad" chains.
      /// It can be used to convert a potential null to a non-null + a provided default value.
      /// </remarks>
      /// <typeparam name="T"></typeparam>
      /// <param name="obj"></param>
      /// <param name="other"></param>
      /// <returns>this, if non-null, else other</returns>
      public static T NullableOr<T>(T obj, T other) where T : class =>
         obj != null ? obj : other;

      /// <summary>
      /// The caller builds the exception before the check, so it is constructed even when obj is
      /// non-null. A boxed value type is never null here.
      /// </summary>
      public static void ThrowIfNull(this object obj, Exception ex)
      {
         if(obj == null)
            throw ex;
      }

      /// <summary>
      /// Like C#'s using statement but within a lambda expression.
      /// </summary>
      /// <typeparam name="TUse"></typeparam>
      /// <typeparam name="TOut"></typeparam>
      /// <param name="obj"></param>
      /// <param name="func"></param>
      /// <returns></returns>
      public static TOut Use<TUse, TOut>(TUse obj, Func<TUse, TOut> func) where TUse : IDisposable
      {
         // obj is disposed when func returns or throws, so the result must not depend on obj
         // staying usable.
         using (obj)
            return func(obj);
      }
       #endregion // Public Methods
   }
}
