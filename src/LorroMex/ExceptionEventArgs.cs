/*
 * Carries one exception to event handlers; only the constructor sets it.
 */
using System;

namespace LorroMex
{
   public class ExceptionEventArgs : EventArgs
   {
      public ExceptionEventArgs(Exception exception)
      {
         Exception = exception;
      }

      public Exception Exception { get; private set; }
   }
}
