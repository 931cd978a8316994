using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LorroMex.Core.Licensing
{
	/// <summary>
	/// Represents a license manager for activating and validating licenses.
	/// </summary>
	public class LicenseManager<T> : ILicenseManager<T> where T : class, ILicense, new()
	{
		/// <summary>
		/// This key in License.Attributes marks a license activated offline.
		/// </summary>
		protected const string OfflineAttributeName = "offline";
		private bool _isLoaded;

		/// <summary>
		/// Gets a value indicating whether the current license is valid.
		/// </summary>
		public bool IsValid { get; protected set; }

		/// <summary>
		/// Gets a value indicating whether the current license is registered.
		/// </summary>
		public bool IsRegistered { get; protected set; }

		/// <summary>
		/// Gets the registration number of the license.
		/// </summary>
		public string GetRegistrationNumber
		{
			get { return RegistrationProvider.GetRegistrationNumber(); }
		}

		/// <summary>
		/// Gets a value indicating whether the current license is offline.
		/// </summary>
		public bool IsOfflineActivation
		{
			// Unlike HasAttribute, this does not require IsValid.
			get { return License.Attributes?.ContainsKey(OfflineAttributeName) ?? false; }
		}

		/// <summary>
		/// Gets a value indicating whether the license is loaded.
		/// </summary>
		public bool IsLoaded
		{
			get { return _isLoaded; }
			protected set
			{
				var oldValue = _isLoaded;
				_isLoaded = value;
				// LicenseLoaded is raised only on a false-to-true change, so later successful
				// activations or validations while already loaded do not raise it again.
				if (!oldValue && value) LicenseLoaded?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Initializes a new instance of the LicenseManager class.
		/// </summary>
		public LicenseManager(ILicenseService licenseService, ILicenseProvider<T> licenseProvider,
			IRegistrationProvider registrationProvider, ILogger logger)
		{
			LicenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
			LicenseProvider = licenseProvider ?? throw new ArgumentNullException(nameof(licenseProvider));
			RegistrationProvider = registrationProvider ?? throw new ArgumentNullException(nameof(registrationProvider));
			Logger = logger;
		}

		/// <summary>
		/// Gets or sets the license service.
		/// </summary>
		protected ILicenseService LicenseService { get; set; }

		/// <summary>
		/// Gets or sets the license provider.
		/// </summary>
		protected ILicenseProvider<T> LicenseProvider { get; set; }

		/// <summary>
		/// Gets or sets the registration provider.
		/// </summary>
		public IRegistrationProvider RegistrationProvider { get; set; }

		/// <summary>
		/// Gets the logger.
		/// </summary>
		public ILogger Logger { get; }

		/// <summary>
		/// Gets the current license.
		/// </summary>
		public T License { get; protected set; }

		/// <summary>
		/// Gets the list of license errors.
		/// </summary>
		public Dictionary<string, string> Errors => License.Errors;

		/// <summary>
		/// Gets all the license attributes for the current license.
		/// </summary>
		/// <returns></returns>
		public LicenseAttribute[] GetAttributes()
		{
			// Returns an empty array rather than null when there is no valid license.
			if (License == null || !IsValid) return new LicenseAttribute[0];
			return License.Attributes.Values.ToArray();
		}

		public bool HasAttribute(string attributeName)
		{
			// An invalid license reports no attributes even if it has them, and GetAttribute then
			// returns null.
			if (License == null || !IsValid) return false;
			return License.Attributes?.ContainsKey(attributeName) ?? false;
		}

		public void SetOfflineAttribute()
		{
			// This replaces the whole attribute dictionary, so any other attributes on the license
			// are discarded.
			License.Attributes = new Dictionary<string, LicenseAttribute>
			{
				{OfflineAttributeName, new LicenseAttribute
					{Active = true, Description = "License activated offline", ExpirationDate = null}}
			};
		}

		/// <summary>
		/// Gets a license attribute by name with the specified name.
		/// </summary>
		/// <param name="attributeName">Name of the attribute.</param>
		/// <returns></returns>
		public LicenseAttribute GetAttribute(string attributeName)
		{
			if (!HasAttribute(attributeName)) return null;
			return License.Attributes[attributeName];
		}

		/// <summary>
		/// Activates a license with the specified software key.
		/// </summary>
		/// <param name="softwareKey">The software key.</param>
		/// <param name="deactivateRegNum">The reg Num to deactivate.</param>
		/// <returns>The license after server response</returns>
		public async Task<T> Activate(string softwareKey, string deactivateRegNum = null)
		{
			try
			{
				var facade = CreateNewLicense(softwareKey);
				facade = EnforceRegistrationNumber(facade);
				Logger.Debug($"Activating license key {softwareKey}");
				License = await LicenseService.Activate(facade, deactivateRegNum);

				//server didn't return anything
				if (License == null)
				{
					// The facade stands in with an unknown_error entry, so the checks below still
					// run and the license is never saved.
					License = facade;
					License.Errors.Add("unknown_error", null);
				}

				License = EnforceRegistrationNumber(License);
				if (License.ExpirationDate < DateTime.Today) License.Errors.Add("License_expired", null);
				if (!RegistrationProvider.IsUnlockCodeValid(License)) License.Errors.Add("unlockcode_invalid", null);
				if (string.IsNullOrEmpty(License.SoftwareKey)) License.Errors.Add("softwarekey_required", null);

				//set the license status
				if (License.Errors != null && License.Errors.Any()) return License;
				// The license is saved and the flags are set only when no error was collected.
				LicenseProvider.SaveLicense(License);
				IsValid = true;
				IsRegistered = License.Registered;
				IsLoaded = true;

				return License;
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Validates a license.
		/// </summary>
		/// <returns></returns>
		public async Task<T> Validate()
		{
			try
			{
				//read the current license
				var license = License ?? LicenseProvider.GetStoredLicense() ?? CreateNewLicense();

				//check if the current license was activated offline
				if (license?.Attributes?.ContainsKey(OfflineAttributeName) ?? false)
				{
					//attempt an activation with its software key
					await Activate(license.SoftwareKey);
				}

				//validate the license with the license server
				//First, reset the license's validity
				IsValid = false;

				license = EnforceRegistrationNumber(license);
				Logger.Debug($"Validating license for reg num: {license.RegistrationNumber}");
				var result = await LicenseService.Validate(license);
				// When the service reports any error but the local unlock code still checks out,
				// the local license is accepted as valid and the server result is not used.
				if (result.Errors.Count > 0)
				{
					Logger.Warn("License validation timeout after 8 seconds");
					if (RegistrationProvider.IsUnlockCodeValid(license))
					{
						Logger.Warn("Local license is valid, assuming slow network.");
						License = license;
						IsValid = true;
						IsRegistered = License.Registered;
						IsLoaded = true;

						return license;
					}
				}

				License = result;

				//server didn't return anything
				if (License == null)
				{
					License = license;
					License.Errors.Add("unknown_error", null);
				}

				License = EnforceRegistrationNumber(License);
				if (License.ExpirationDate < DateTime.Today) License.Errors.Add("license_expired", null);
				if (!RegistrationProvider.IsUnlockCodeValid(License)) License.Errors.Add("unlockcode_invalid", null);


				//set the license status
				if (License.Errors != null && License.Errors.Any()) return License;
				Logger.Debug("License validated successfully");
				LicenseProvider.SaveLicense(License);
				IsValid = true;
				IsRegistered = License.Registered;
				IsLoaded = true;

				return License;
			}
			catch (Exception)
			{
				throw;
			}
		}

		public Task<T> Deactivate(string softwareKey = null)
		{
			throw new NotImplementedException();
		}

		private T EnforceRegistrationNumber(T license)
		{
			var regNum = RegistrationProvider.GetRegistrationNumber();
			// Only a non-empty, different number is logged. A null or empty number is replaced
			// without a warning, and the machine's number always wins.
			if (license.RegistrationNumber != regNum && !string.IsNullOrEmpty(license.RegistrationNumber))
			{
				Logger.Warn($"License registration number '{license.RegistrationNumber}' does not match the current machine registration number: {regNum}");
			}
			license.RegistrationNumber = regNum;
			return license;
		}

		public void ActivateOffline(string softwareKey, string unlockCode)
		{
			var previousLicense = License;
			var previousUnlockCode = License?.UnlockCode;
			// A new license is built only when there is none or it lacks a software key or unlock
			// code. Otherwise only the unlock code is replaced and the given software key is
			// ignored.
			if (License == null || string.IsNullOrWhiteSpace(License.SoftwareKey) ||
				string.IsNullOrWhiteSpace(License.UnlockCode))
			{
				License = CreateNewLicense(softwareKey, unlockCode);
				SetOfflineAttribute();
			}
			else
			{
				License.UnlockCode = unlockCode;
			}

			if (!RegistrationProvider.IsUnlockCodeValid(License))
			{
				// Restores the state from before the call: an in-place edit gets its old unlock
				// code back, while a freshly built license is dropped in favour of the previous
				// reference, which may be null.
				if (ReferenceEquals(License, previousLicense))
					License.UnlockCode = previousUnlockCode;
				else
					License = previousLicense;
				throw new InvalidOperationException("Unlock code is invalid. Cannot activate.");
			}

			LicenseProvider.SaveLicense(License);
			IsValid = true;
			IsRegistered = License.Registered;
			IsLoaded = true;
		}

		public async Task<TReg> Register<TReg>(TReg info) where TReg : RegistrationData
		{
			if (info == null) throw new ArgumentNullException(nameof(info));
			info = await LicenseService.Register(info);
			// IsRegistered is only ever raised here. A negative registration result never clears
			// it.
			if (info.IsRegistered) IsRegistered = License.Registered = info.IsRegistered;
			return info;
		}

		/// <summary>
		/// Occurs when the license service is done with the initial load.
		/// </summary>
		public event EventHandler LicenseLoaded;


		/// <summary>
		/// Creates a new license from the specified software key with the current machine's registration number.
		/// </summary>
		protected virtual T CreateNewLicense(string softwareKey = null, string unlockCode = null)
		{
			var license = new T();
			license.RegistrationNumber = GetRegistrationNumber;
			license.SoftwareKey = softwareKey;
			license.UnlockCode = unlockCode;
			return license;
		}
	}
}
