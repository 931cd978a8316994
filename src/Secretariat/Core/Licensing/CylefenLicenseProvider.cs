/*
 * Persists a single CylefenLicense in a file under the all-users app data root. The file holds the
 * license serialized as compact JSON, encoded as UTF-8 and then as Base64. GetStoredLicense
 * reverses those steps, SaveLicense overwrites the file, and DeleteStoredLicense removes it. Any
 * exception from reading, decoding or writing reaches the caller.
 */
using System;
using System.IO;
using System.Text;
using LorroMex.Core.Licensing;
using Newtonsoft.Json;
using Secretariat.Core.Model;

namespace Secretariat.Core.Licensing
{
	public class CylefenLicenseProvider : ILicenseProvider<CylefenLicense>
	{
		private readonly string _licenseFilePath;

		private IAppSettings _appSettings;

		private ILocations _locations;

		public CylefenLicenseProvider( IAppSettings appSettings, ILocations locations )
		{
			_appSettings = appSettings;
			_locations = locations;

			// Builds the path by plain concatenation, so AllUsersAppDataRoot must not end with a
			// backslash.
			_licenseFilePath = locations.AllUsersAppDataRoot + @"\cylefen.lic";
		}

		public CylefenLicense GetStoredLicense()
		{
			// A missing file means no stored license and yields null rather than an exception.
			if( !File.Exists( _licenseFilePath ) )
				return null;

			try
			{
				// Decodes the file in the reverse order of SaveLicense: Base64 text to bytes,
				// bytes to UTF-8 JSON, then JSON to the license object.
				var raw = Convert.FromBase64String( File.ReadAllText( _licenseFilePath ) );
				var license = JsonConvert.DeserializeObject<CylefenLicense>( Encoding.UTF8.GetString( raw ) );

				return license;
			}
			catch( IOException )
			{
				throw;
			}
			catch( JsonSerializationException )
			{
				throw;
			}
			catch( Exception )
			{
				throw;
			}
		}

		public void SaveLicense( CylefenLicense license )
		{
			try
			{
				var json = JsonConvert.SerializeObject( license, Formatting.None );
				var content = Convert.ToBase64String( Encoding.UTF8.GetBytes( json ) );
				File.WriteAllText( _licenseFilePath, content );
			}
			catch( IOException )
			{
				throw;
			}
			catch( JsonSerializationException )
			{
				throw;
			}
			catch( Exception )
			{
				throw;
			}
		}

		public void DeleteStoredLicense()
		{
			// Deleting a license that was never saved does nothing.
			if( !File.Exists( _licenseFilePath ) )
				return;

			File.Delete( _licenseFilePath );
		}
	}
}
