/*
 * A filter on one trait holds a trait id, data type, comparison and string value, is chained to
 * neighbouring filters by a logic operator, and can hold nested filters. Equality and hashing
 * cover these filter fields but skip MetaData and the display name. When MetaData carries a
 * relative-date entry, recorded by AddRelativeDateMetaData, Value is read as Unix seconds and
 * shifted through RelativeTime. Both the display name and the query value are then built from that
 * shifted time rather than from the raw Value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
	public class TraitFilter : ITraitFilter, IEquatable<TraitFilter>
	{
		private string _displayName;

		public bool Equals(TraitFilter other)
		{
			if (ReferenceEquals(null, other)) return false;
			if (ReferenceEquals(this, other)) return true;
			// NestedFilters is compared with object.Equals, so it matches by the collection's own
			// equality rather than item by item; MetaData and DisplayName take no part.
			return string.Equals(TraitId, other.TraitId) && TraitDataType == other.TraitDataType && Comparison == other.Comparison && string.Equals(Value, other.Value) && ChainLogic == other.ChainLogic && NestedLogic == other.NestedLogic && Equals(NestedFilters, other.NestedFilters);
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != GetType()) return false;
			return Equals((TraitFilter)obj);
		}

		public override int GetHashCode()
		{
			unchecked
			{
				var hashCode = TraitId != null ? TraitId.GetHashCode() : 0;
				// Each field is folded in with the multiplier 397 in the same order as Equals;
				// unchecked lets the product wrap instead of throwing.
				hashCode = (hashCode * 397) ^ (int)TraitDataType;
				hashCode = (hashCode * 397) ^ (int)Comparison;
				hashCode = (hashCode * 397) ^ (Value != null ? Value.GetHashCode() : 0);
				hashCode = (hashCode * 397) ^ (int)ChainLogic;
				hashCode = (hashCode * 397) ^ NestedLogic.GetHashCode();
				hashCode = (hashCode * 397) ^ (NestedFilters != null ? NestedFilters.GetHashCode() : 0);
				return hashCode;
			}
		}

		public static bool operator ==(TraitFilter left, TraitFilter right)
		{
			return Equals(left, right);
		}

		public static bool operator !=(TraitFilter left, TraitFilter right)
		{
			return !Equals(left, right);
		}

		public string TraitId { get; set; }
		public DataType TraitDataType { get; set; }
		public Comparison Comparison { get; set; }
		public string Value { get; set; }
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public Dictionary<string, string> MetaData { get; set; }
		public LogicOperator ChainLogic { get; set; }

		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public LogicOperator? NestedLogic { get; set; }

		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public ICollection<TraitFilter> NestedFilters { get; set; }

		public string DisplayName
		{
			get
			{
				// Both keys are needed; with only the relative-date key the stored name is
				// returned unchanged.
				if ((MetaData?.ContainsKey(RelativeDateKey) ?? false) && MetaData.ContainsKey(TraitNameKey))
				{
					DateTimeOffset adjustedTime = GetRelativeAdjustedTime();
					string displayName = MetaData[TraitNameKey];
					// A single nested filter is taken as the other end of a range, giving "name
					// start-end", where "d" formats each time as the culture's short date.
					if (NestedFilters?.Count == 1)
					{
						var oppositeTime = NestedFilters.First().GetRelativeAdjustedTime();
						return $"{displayName} {adjustedTime:d}-{oppositeTime:d}";
					}
					else
					{
						// Every other comparison, including equality, renders as "<".
						if (Comparison == Comparison.GreaterThan || Comparison == Comparison.GreaterThanOrEqual)
							return $"{displayName} > {adjustedTime:d}";
						else
							return $"{displayName} < {adjustedTime:d}";
					}
				}

				return _displayName;
			}
			set => _displayName = value;
		}

		public virtual string GetQueryValue()
		{
			// Any failure while parsing or adjusting the dates falls back to the raw Value.
			if (MetaData?.ContainsKey(RelativeDateKey) ?? false)
			{
				try
				{
					DateTimeOffset adjustedTime = GetRelativeAdjustedTime();
					long unixTimeSeconds = adjustedTime.ToUnixTimeSeconds();
					return unixTimeSeconds.ToString();
				}
				catch (Exception)
				{
					// ignored
				}
			}

			return Value;
		}

		private DateTimeOffset GetRelativeAdjustedTime()
		{
			// Value and the stored relative date must both be Unix seconds as decimal strings;
			// Convert.ToInt64 throws otherwise, and DisplayName does not catch that.
			DateTimeOffset baseTime = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(Value));
			DateTimeOffset relativeDateTime = DateTimeOffset.FromUnixTimeSeconds(Convert.ToInt64(MetaData[RelativeDateKey]));
			return RelativeTime.AdjustToRelativeDate(baseTime, relativeDateTime);
		}

		public void AddRelativeDateMetaData(DateTimeOffset? relativeDateTime = null)
		{
			if (MetaData == null) MetaData = new Dictionary<string, string>();

			// Dictionary.Add throws if the key already exists, so a second call on the same filter
			// fails; without an argument the current time is stored.
			MetaData.Add(RelativeDateKey, (relativeDateTime ?? DateTimeOffset.Now).ToUnixTimeSeconds().ToString());
		}

		public const string RelativeDateKey = "relDate";
		public const string TraitNameKey = "t-name";

	}
}
