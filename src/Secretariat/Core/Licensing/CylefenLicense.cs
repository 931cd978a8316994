/*
 * Holds the state of one Cylefen license (software key, expiry, unlock code, registration,
 * activation count, attributes, devices and errors) as plain settable properties, which
 * CylefenLicenseProvider serializes to and from JSON.
 */
using System;
using System.Collections.Generic;
using LorroMex.Core.Licensing;

namespace Secretariat.Core.Licensing
{
	public class CylefenLicense : ILicense
	{
		private Dictionary<string, string> _errors;

		public string SoftwareKey { get; set; }

		public DateTime? ExpirationDate { get; set; }

		public string UnlockCode { get; set; }

		public string RegistrationNumber { get; set; }

		public bool Registered { get; set; }

		public int ActivationCount { get; set; }

		public Dictionary<string, LicenseAttribute> Attributes { get; set; }

		public Dictionary<string, string> Errors
		{
			// Creates the dictionary on first read, so callers can add errors without a null
			// check. Even after Errors is set to null, the next read returns a new empty
			// dictionary.
			get => _errors ?? (_errors = new Dictionary<string, string>());
			set => _errors = value;
		}

		public List<LicenseDevice> Devices { get; set; }
	}
}
