/*
 * Contract for the object that holds the current license of type T and drives its lifecycle.
 * Online activate, validate and deactivate return the updated license asynchronously, while
 * offline activation takes the key and unlock code directly. It also exposes the license's state,
 * named attributes and errors, and raises LicenseLoaded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LorroMex.Logging;

namespace LorroMex.Core.Licensing
{
	/// <summary>
	/// The class and new() constraints let an implementation create an empty T itself.
	/// </summary>
	public interface ILicenseManager<T> where T : class, ILicense, new()
	{
		bool IsValid { get; }

		bool IsRegistered { get; }

		string GetRegistrationNumber { get; }

		bool IsOfflineActivation { get; }

		bool IsLoaded { get; }

		IRegistrationProvider RegistrationProvider { get; set; }

		ILogger Logger { get; }

		T License { get; }

		Dictionary<string, string> Errors { get; }

		LicenseAttribute[] GetAttributes();

		bool HasAttribute(string attributeName);

		void SetOfflineAttribute();

		LicenseAttribute GetAttribute(string attributeName);

		Task<T> Activate(string softwareKey, string deactivateRegNum = null);

		Task<T> Validate();

		Task<T> Deactivate(string softwareKey = null);

		void ActivateOffline(string softwareKey, string unlockCode);

		Task<TReg> Register<TReg>(TReg info) where TReg : RegistrationData;

		event EventHandler LicenseLoaded;
	}
}
