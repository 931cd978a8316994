/*
 * A named license feature mapped from JSON keys, with an optional expiry date and an active flag.
 */
using System;
using Newtonsoft.Json;

namespace LorroMex.Core.Licensing
{
	public class LicenseAttribute
	{
		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("description")]
		public string Description { get; set; }

		[JsonProperty("expdate")]
		public DateTime? ExpirationDate { get; set; }

		[JsonProperty("active")]
		public bool Active { get; set; }

		/// <summary>
		/// Compares against today's date. A null ExpirationDate makes the comparison false, so such
		/// an attribute never counts as expired.
		/// </summary>
		[JsonIgnore]
		public bool IsExpired => ExpirationDate < DateTime.Today;
	}
}
