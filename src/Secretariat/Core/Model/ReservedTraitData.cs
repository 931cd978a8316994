/*
 * Maps each trait data type to the class that holds values of that type.
 */
using System;

namespace Secretariat.Core.Model
{
    public static class ReservedTraitData
    {
        /// <summary>
        /// Returns the Type object for the nine listed data types. Any other value, including an
        /// undefined enum number, throws ArgumentOutOfRangeException carrying that value.
        /// </summary>
        public static Type GetTableType(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.String:
                    return typeof(StringTraitData);
                case DataType.Number:
                    return typeof(NumberTraitData);
                case DataType.Decimal:
                    return typeof(DecimalTraitData);
                case DataType.Bool:
                    return typeof(BoolTraitData);
                case DataType.DateTime:
                    return typeof(DateTimeTraitData);
                case DataType.Form:
                    return typeof(FormTraitData);
                case DataType.FormData:
                    return typeof(FormDataTraitData);
                case DataType.TraitGroup:
                    return typeof(TraitGroupTraitData);
                case DataType.Blob:
                    return typeof(BlobTraitData);
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null);
            }
        }
    }
}
