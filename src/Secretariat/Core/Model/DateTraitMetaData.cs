/*
 * Plain settings bag for date traits. Every member is nullable, so an option that was never set
 * stays null instead of taking a default.
 */
using System;

namespace Secretariat.Core.Model
{
   /// <summary>
   /// Settings for date traits
   /// </summary>
   public class DateTraitMetaData
   {
      public DateTimeOffset? MinDate { get; set; }
      public DateTimeOffset? MaxDate { get; set; }
      public bool? AllowFutureDate { get; set; }
      public bool? PreventPastDate { get; set; }
      public bool? DisplayAsTimeAgo { get; set; }
      public DateTraitDefaultType? DefaultDateType { get; set; }
    }
}
