using System;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// A Trait or value's data type. i.e. Float, Bool, Date etc.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// a text string.
        /// </summary>
        String,

        /// <summary>
        /// a whole number (64-bit integer)
        /// </summary>
        Number,

        /// <summary>
        /// A decimal or floating point number
        /// </summary>
        Decimal,

        /// <summary>
        /// a boolean value; true or false
        /// </summary>
        Bool,

        /// <summary>
        /// a datetime value.
        /// </summary>
        DateTime,

        /// <summary>
        /// a related form value; where a user selects an existing form data record that is related to this form data record
        /// </summary>
        Form,

        /// <summary>
        /// a related form data value; where a user selects an existing form data record that is related to this form data record
        /// </summary>
        FormData,

        /// <summary>
        /// a group of other traits; where the user can enter many trait values as related to a single trait within the form
        /// </summary>
        TraitGroup,

        /// <summary>
        /// an image; may stored locally or remotely and may be of a particular asset type (i.e. video, audio etc)
        /// </summary>
        Blob,
    }
}
