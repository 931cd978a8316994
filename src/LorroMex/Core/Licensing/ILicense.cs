/*
 * Fields of a software license: key, optional expiry, unlock code, registration number, registered
 * flag and activation count, plus attributes and errors keyed by name.
 */
using System;
using System.Collections.Generic;

namespace LorroMex.Core.Licensing
{
	public interface ILicense
	{
		string SoftwareKey { get; set; }

		DateTime? ExpirationDate { get; set; }

		string UnlockCode { get; set; }

		string RegistrationNumber { get; set; }

		bool Registered { get; set; }

		int ActivationCount { get; set; }

		Dictionary<string, LicenseAttribute> Attributes { get; set; }

		Dictionary<string, string> Errors { get; set; }
	}
}
