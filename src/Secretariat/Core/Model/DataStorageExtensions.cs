/*
 * Lists the table type that ReservedTraitData.GetTableType gives for each DataType enum value, in
 * enum order; a type shared by several values appears once per value.
 */
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;


using System;
using System.Collections.Generic;
using System.Linq;


namespace Secretariat.Core.Model
{
    public static class DataStorageExtensions
    {
        public static ICollection<Type> GetTraitDataTableTypes()
        {
            List<Type> results = new List<Type>();

            foreach (DataType dataType in Enum.GetValues(typeof(DataType)).OfType<DataType>())
            {
                results.Add(ReservedTraitData.GetTableType(dataType));
            }

            return results;
        }
    }
}
