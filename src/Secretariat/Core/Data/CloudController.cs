/*
 * Records two facts about the cloud server in nullable flags: whether it accepts this client's
 * version and whether it can be reached. Each public property throws until its matching async
 * check has run, so callers must await CheckCloudVersionAsync or VerifyCloudConnectionAsync before
 * reading IsCloudCompatible or HasCloudConnection. The version result is cached after the first
 * successful check. The connection check runs again on every call and overwrites the earlier
 * result. Both checks send plain HTTP requests to the configured server URL.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Newtonsoft.Json;
using Secretariat.Core.Model;
using Secretariat.Core.Services;
using Secretariat.Core.Tables;
using LorroMex.Logging;

namespace Secretariat.Core.Data
{
    public class CloudController
    {
        private readonly IMobileServiceClient _client;
        private readonly ILocations _locations;
        private readonly IMachineIdProvider _machineIdProvider;

        /// <summary>
        /// Null means the version check has not completed; true or false is the server's answer.
        /// </summary>
        private bool? _cloudCompatible;

        /// <summary>
        /// Null means no connection check has completed yet.
        /// </summary>
        private bool? _cloudConnection;

        public CloudController(IAppSettings appSettings, ILocations locations, ILogger logger)
        {
            _locations = locations;
            Settings = appSettings;
            Logger = logger;
        }

        /// <summary>
        /// Determines if the cloud server is compatible with this Cylefen instance.
        /// </summary>
        public bool IsCloudCompatible
        {
            get
            {
                if (!_cloudCompatible.HasValue)
                {
                    // Throws rather than defaulting to false, so an unchecked state cannot be read
                    // as "incompatible".
                    throw new MemberAccessException("Cloud compatibility not yet checked.");
                }

                return _cloudCompatible.Value;
            }
            private set
            {
                _cloudCompatible = value;
            }
        }

        /// <summary>
        /// Determines if the client is able to connect to the cloud server.
        /// </summary>
        public bool HasCloudConnection
        {
            get
            {
                if (!_cloudConnection.HasValue)
                {
                    throw new MemberAccessException("Cloud access not yet checked.");
                }

                return _cloudConnection.Value;
            }
            private set
            {
                _cloudConnection = value;
            }
        }

        public ILogger Logger { get; }

        public IAppSettings Settings { get; }

        /// <summary>
        /// Checks to see if Cylefen is compatible with the cloud server.
        /// The system property IsCloudCompatible can be used to determine
        /// the result of the check once it has completed running.
        /// </summary>
        public async Task CheckCloudVersionAsync()
        {
            // A failed request leaves the flag null, so only a successful answer is cached and a
            // later call retries.
            if (_cloudCompatible.HasValue)
            {
                return;
            }

            // The version is sent as a JSON value, so a string version arrives quoted.
            var requestVersion = JsonConvert.SerializeObject(Settings.CylefenVersion);
            using (var client = new HttpClient())
            {
                var versionResponse = await client.PostAsync($"{_locations.ServerUrl}info/checkversion",
                                                             new StringContent(requestVersion, Encoding.UTF8, "application/json"));

                if (!versionResponse.IsSuccessStatusCode)
                {
                    Logger.Warn($"Cloud communication error [HTTP Code {versionResponse.StatusCode}]: {versionResponse.ReasonPhrase}");
                    // Throws without setting the flag, so IsCloudCompatible keeps throwing until a
                    // later check succeeds.
                    throw new HttpRequestException("Cloud version check failed. Please check your network connection, and/or ensure your Cylefen client is up to date.");
                }

                // The response body must be a JSON boolean; any other content makes
                // deserialisation fail and leaves the flag unset.
                var isValid = JsonConvert.DeserializeObject<bool>(await versionResponse.Content.ReadAsStringAsync());

                IsCloudCompatible = isValid;
            }
        }

        /// <summary>
        /// Verifies access to the cloud server.
        /// </summary>
        public async Task VerifyCloudConnectionAsync()
        {
            using (var client = new HttpClient())
            {
                // Only the response status matters here. A network exception from GetAsync
                // propagates and leaves any earlier result unchanged.
                var response = await client.GetAsync(_locations.ServerUrl);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Warn($"Cloud communication error [HTTP Code {response.StatusCode}]: {response.ReasonPhrase}");
                    // An HTTP error status is recorded as false rather than thrown, unlike the
                    // version check.
                    HasCloudConnection = false;
                    return;
                }

                HasCloudConnection = true;
            }
        }
    }
}
