/*
 * Event data holding a value's new and old states; the constructor takes the new value first.
 */
using System;

namespace LorroMex
{
   public class ValueChangedEventArgs<T> : EventArgs
   {
      #region Properties

      public T NewValue { get; set; }
      public T OldValue { get; set; }

      #endregion 

      #region Constructors

      public ValueChangedEventArgs(T newValue, T oldValue)
      {
         NewValue = newValue;
         OldValue = oldValue;
      }

      #endregion
   }
}
