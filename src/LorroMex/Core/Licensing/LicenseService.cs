/*
 * Talks to a remote license server over HTTP to activate, validate, deactivate and register
 * licenses, and defines the exception and registration payload used along the way. Each public
 * operation builds form fields and passes them, with an endpoint path, to SendPostRequest. On
 * success it returns the object deserialized from the server's JSON in place of the one passed in.
 * SendPostRequest requires LicenseServerUrl to be set, posts form-encoded data with a five-second
 * timeout, strips leading HTML and turns unparseable replies into a LicenseServiceException. The
 * public operations catch that exception and HTTP failures, and return the caller's own object
 * with error keys added to its Errors dictionary.
 */
using LorroMex.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace LorroMex.Core.Licensing
{
    /// <summary>
    /// The endpoint paths, form building and transport are all virtual, so a subclass can retarget
    /// or replace them while keeping the error handling of the public operations.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        public ILogger Logger { get; }

        /// <summary>
        /// Base address for every request; SendPostRequest throws ArgumentNullException when it is
        /// null, empty or whitespace, and the public operations do not catch that exception.
        /// </summary>
        public string LicenseServerUrl { get; set; }

        public LicenseService(string licenseUrl, ILogger logger)
        {
            Logger = logger;
            LicenseServerUrl = licenseUrl;
        }

        /// <summary>
        /// Activate the given license via the LCS
        /// </summary>
        /// <param name="data">the license object to be activated</param>
        /// <param name="deactivateRegNum">optional - deactivate the given regnum</param>
        public async Task<T> Activate<T>(T data, string deactivateRegNum = null) where T : ILicense
        {
            // Only the key and registration number are posted; on success the server's reply
            // replaces data, so no other state on the passed object survives.
            var postParams = new Dictionary<string, string>
            {
                { "softwarekey", data.SoftwareKey },
                { "regnum", data.RegistrationNumber }
            };

            // A null argument leaves the field out of the form entirely rather than posting an
            // empty value.
            if (deactivateRegNum != null)
            {
                postParams.Add("deactivate_regnum", deactivateRegNum);
            }

            try
            {
                // On success this is a new instance built from the reply, not the object the
                // caller passed in.
                data = await SendPostRequest<T>(postParams, this.ActivateEndpoint);
            }
            catch (LicenseServiceException e)
            {
                // Reaching here means the reply could not be parsed, so the original object is
                // returned with both keys added, each with a null value.
                data.Errors.Add("service_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (HttpRequestException e)
            {
                // This covers unreachable hosts and also non-success status codes raised by
                // EnsureSuccessStatusCode; both are reported as a network error plus offline.
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }
            return data;
        }

        /// <summary>
        /// Verify the license remains active
        /// </summary>
        /// <returns>
        /// 1) well-formed and well-signed license
        /// 2) license has not expired (no `valid_to` imposed or has not expired)
        /// 3) software, registration number, and fingerprint match the values sent in the request
        /// </returns>
        public async Task<T> Validate<T>(T data) where T : ILicense
        {
            // Posts the same two fields as Activate; whether the license is still active is
            // decided by the server's reply.
            var postParams = new Dictionary<string, string>
            {
                { "softwarekey", data.SoftwareKey },
                { "regnum", data.RegistrationNumber }
            };

            try
            {
                data = await SendPostRequest<T>(postParams, this.ValidateEndpoint);
            }
            catch (LicenseServiceException e)
            {
                data.Errors.Add("service_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (HttpRequestException e)
            {
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }
            return data;
        }

        /// <summary>
        /// De-activate the given license via the license server
        /// </summary>
        public async Task<T> Deactivate<T>(T data) where T : ILicense
        {
            // Posts the same two fields as Validate, to the deactivate path.
            var postParams = new Dictionary<string, string>
            {
                { "softwarekey", data.SoftwareKey },
                { "regnum", data.RegistrationNumber }
            };

            try
            {
                data = await SendPostRequest<T>(postParams, this.DeactivateEndpoint);
            }
            catch (LicenseServiceException e)
            {
                data.Errors.Add("service_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (HttpRequestException e)
            {
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }
            return data;
        }

        protected virtual string ValidateEndpoint
        {
            get { return "/validate"; }
        }

        protected virtual string ActivateEndpoint
        {
            get { return "/activate"; }
        }

        protected virtual string RegisterEndpoint
        {
            get { return "/register"; }
        }

        protected virtual string DeactivateEndpoint
        {
            get { return "/deactivate"; }
        }

        /// <summary>
        /// register required system fields
        /// </summary>
        public async Task<T> Register<T>(T data) where T : RegistrationData
        {
            // Unlike the license operations, every non-null serialized field of data is posted
            // here.
            IEnumerable<KeyValuePair<string, string>> postParams = this.GetPostVariables(data);
            try
            {
                data = await SendPostRequest<T>(postParams, this.RegisterEndpoint);
            }
            catch (LicenseServiceException e)
            {
                data.Errors.Add("service_error", null);
                data.Errors.Add("device_offline", null);
            }
            catch (HttpRequestException e)
            {
                data.Errors.Add("network_error", null);
                data.Errors.Add("device_offline", null);
            }

            return data;
        }

        protected virtual IEnumerable<KeyValuePair<string, string>> GetPostVariables<T>(T data)
        {
            // Round-trips data through JSON, so field names follow the JsonProperty attributes and
            // null properties marked Ignore are dropped. Values that are not JSON strings become
            // null through the as-string cast. For example, Email "a@b" with IsRegistered false
            // yields email=a@b and registered=null.
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(data))
                .ToDictionary(p => p.Key, p => p.Value as string);
        }

        protected virtual async Task<T> SendPostRequest<T>(IEnumerable<KeyValuePair<string, string>> postVariables, string endpoint)
        {
            // Checked before logging or creating a client, so a missing URL fails without any
            // network activity.
            if (string.IsNullOrWhiteSpace(LicenseServerUrl))
            {
                throw new ArgumentNullException(nameof(LicenseServerUrl), "License server URL must be set");
            }
            
            Logger.Debug($"Posting license server {endpoint} request");

            try
            {
                // A new client is created per call and disposed once the response body has been
                // read.
                using (var client = new HttpClient())
                {

                    client.BaseAddress = new Uri(LicenseServerUrl);
                    // Five-second limit for the whole request, including reading the response.
                    client.Timeout = TimeSpan.FromSeconds(5);

                    var content = new FormUrlEncodedContent(postVariables);
                    HttpResponseMessage response = await client.PostAsync(endpoint, content);
                    // A non-2xx status throws HttpRequestException, which the outer catch logs and
                    // rethrows.
                    response.EnsureSuccessStatusCode();

                    string result = await response.Content.ReadAsStringAsync();

                    try
                    {
                        // Keeps only the text after the last closing div. For example,
                        // "<div>info</div>{"a":1}" becomes "</div>{"a":1}" after Substring, then
                        // "{"a":1}" once Replace removes the tag.
                        if (result.Contains("</div>"))
                        {
                            //activate endpoint returns informative html prior to the License object
                            result = result.Substring(result.LastIndexOf("</div>", StringComparison.Ordinal)).Replace("</div>", string.Empty);
                        }

                        // Any failure in this block is logged along with the raw body and rethrown
                        // as InvalidResponse. The outer catch only handles HttpRequestException,
                        // so that exception reaches the caller.
                        return JsonConvert.DeserializeObject<T>(result);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e.Message, e);
                        Logger.Warn($"Failed to parse response: {result}");
                        throw new LicenseServiceException(LicenseServiceException.StatusCodes.InvalidResponse, result);
                    }
                }
            }
            catch (HttpRequestException e)
            {
                //host probably isn't accessible
                Logger.Warn("License Server unreachable");
                // Rethrown unchanged, so callers can tell an unreachable server from an
                // unparseable reply.
                throw;
            }

        }
    }

    public class LicenseServiceException : Exception
    {
        /// <summary>
        /// Holds the raw body of a reply that could not be parsed, as passed by SendPostRequest;
        /// only subclasses can read it.
        /// </summary>
        protected string ResultContent { get; }

        public StatusCodes StatusCode { get; }

        /// <summary>
        /// Null unless the thrower supplies one; the single throw site in SendPostRequest does not.
        /// </summary>
        public HttpStatusCode? HttpStatusCode { get; }

        /// <summary>
        /// The message comes from ConvertToMessage inside the base call, so an undefined
        /// StatusCodes value makes this constructor itself throw.
        /// </summary>
        public LicenseServiceException(StatusCodes statusCode, string resultContent = null, HttpStatusCode? httpStatusCode = null, Exception innerException = null)
            : base(ConvertToMessage(statusCode), innerException)
        {
            ResultContent = resultContent;
            StatusCode = statusCode;
            HttpStatusCode = httpStatusCode;
        }

        private static string ConvertToMessage(StatusCodes statusCode)
        {
            switch (statusCode)
            {
                case StatusCodes.Unknown:
                    return "An unknown error occurred";
                case StatusCodes.NotActivated:
                    return "The license is not activated";
                case StatusCodes.Expired:
                    return "The license has expired";
                case StatusCodes.DeviceDeauthorized:
                    return "The device has been deauthorized";
                case StatusCodes.HttpError:
                    return "An HTTP error occurred";
                case StatusCodes.InvalidResponse:
                    return "Invalid response from server";
                case StatusCodes.NetworkError:
                    return "The license service was unreachable";
                case StatusCodes.ActivationsExceeded:
                    return "Too many activations for this software key";
                // Reached only for a value outside the enum, such as a cast integer.
                default:
                    throw new ArgumentOutOfRangeException(nameof(statusCode), statusCode, null);
            }
        }


        /// <summary>
        /// No explicit numbers are assigned, so Unknown is 0 and reordering members changes the
        /// numeric value of every later one.
        /// </summary>
        public enum StatusCodes
        {
            Unknown,
            NotActivated,
            Expired,
            DeviceDeauthorized,
            HttpError,
            InvalidResponse,
            NetworkError,
            ActivationsExceeded
        }
    }

    /// <summary>
    /// Used both as the register request, through GetPostVariables, and as the shape of the reply
    /// that SendPostRequest deserializes.
    /// </summary>
    public class RegistrationData
    {
        [JsonProperty("address", NullValueHandling = NullValueHandling.Ignore)]
        public string Address { get; set; }

        [JsonProperty("city", NullValueHandling = NullValueHandling.Ignore)]
        public string City { get; set; }

        [JsonProperty("company", NullValueHandling = NullValueHandling.Ignore)]
        public string Company { get; set; }

        [JsonProperty("country", NullValueHandling = NullValueHandling.Ignore)]
        public string Country { get; set; }

        [JsonProperty("email", NullValueHandling = NullValueHandling.Ignore)]
        public string Email { get; set; }

        [JsonProperty("email_confirm", NullValueHandling = NullValueHandling.Ignore)]
        public string EmailConfirm { get; set; }

        [JsonProperty("firstname", NullValueHandling = NullValueHandling.Ignore)]
        public string FirstName { get; set; }

        [JsonProperty("lastname", NullValueHandling = NullValueHandling.Ignore)]
        public string LastName { get; set; }

        [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
        public string State { get; set; }

        [JsonProperty("postalcode", NullValueHandling = NullValueHandling.Ignore)]
        public string PostalCode { get; set; }

        [JsonProperty("softwarekey", NullValueHandling = NullValueHandling.Ignore)]
        public string SoftwareKey { get; set; }

        /// <summary>
        /// A bool is never null, so this field is always serialized, though GetPostVariables then
        /// posts it with a null value.
        /// </summary>
        [JsonProperty("registered", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsRegistered { get; set; }

        /// <summary>
        /// Filled from the server's "error" object. Register adds its keys here when a request
        /// fails, so callers need this dictionary to be non-null by then.
        /// </summary>
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Errors { get; set; }
    }
}
