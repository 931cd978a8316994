/*
 * Defines a named field with a data type, optional value type, search flag and metadata.
 */
using System;

namespace Secretariat.Core.Model
{
	public class Trait : TenantObject
	{
		private MetaData _metaData;

		public DataType DataType { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool Searchable { get; set; }
		public int? ValueType { get; set; }
		public MetaData MetaData
		{
			// Created lazily, so reading MetaData never returns null, even after it is set to
			// null.
			get
			{
				return _metaData ?? (_metaData = new MetaData());
			}
			set
			{
				_metaData = value;
			}
		}

		public string Abbreviation { get; set; }

		public static Trait New(string name, DataType dataType, int? valueType = null, bool searchable = true, MetaData metaData = null, string description = null)
		{
			var result = DataObject.New<Trait>();
			result.Name = name;
			result.DataType = dataType;
			result.ValueType = valueType;
			result.Searchable = searchable;
			// Passing no metaData stores null, and the first later read replaces it with an empty
			// MetaData.
			result.MetaData = metaData;
			result.Description = description;
			return result;
		}
	}
}
