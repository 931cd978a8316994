/*
 * Event data reporting progress as work done against a total, with status text defaulting to
 * empty.
 */
using System;

namespace LorroMex
{
   public class ProgressEventArgs : EventArgs
   {
      #region Public Constructors
      public ProgressEventArgs(long current, long total) : this(current, total, string.Empty) { }
      public ProgressEventArgs(long current, long total, string status)
      {
         // Caps the stored count at the total: 150 of 100 is kept as 100.
         CurrentWork = current > total ? total : current;
         TotalWork = total;
         Status = status;

         // A total of zero or less gives 0; 30 of 120 gives 25.0.
         ProgressPercent = total <= 0 ? 0 : current / (double)total * 100;
      }
      #endregion // Public Constructors

      #region Public Properties
      public long CurrentWork { get; private set; }
      public long TotalWork { get; private set; }
      public string Status { get; private set; }
      public double ProgressPercent { get; private set; }
      #endregion // Public Properties
   }
}
