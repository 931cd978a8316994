using System;
namespace Secretariat.Core.Model
{
    /// <summary>
    /// Default value for DataType.DateTime
    /// </summary>
    public enum DateTraitDefaultType
    { 
        /// <summary>
        /// Sets a new date field to the current day.
        /// </summary>
        Today
    }
}
