// Stands in for the Azure Mobile Apps client (MobileServiceClient), which is not served on NuGet.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.MobileServices.SQLiteStore;
using Microsoft.WindowsAzure.MobileServices.Sync;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.WindowsAzure.MobileServices
{
    public interface IMobileServiceClient
    {
        MobileServiceUser CurrentUser { get; set; }

        string InstallationId { get; }

        IMobileServiceSyncContext SyncContext { get; }

        IMobileServiceSyncTable<T> GetSyncTable<T>();
    }

    public class MobileServiceUser
    {
        public MobileServiceUser(string userId)
        {
            UserId = userId;
        }

        public string UserId { get; }

        /// <summary>Sent as X-ZUMO-AUTH on every table request.</summary>
        public string MobileServiceAuthenticationToken { get; set; }
    }

    /// <summary>A table request the server answered with a non-success status.</summary>
    public class MobileServiceInvalidOperationException : InvalidOperationException
    {
        public MobileServiceInvalidOperationException(string message, HttpResponseMessage response, string value)
            : base(message)
        {
            Response = response;
            Value = value;
        }

        public HttpResponseMessage Response { get; }

        /// <summary>The response body.</summary>
        public string Value { get; }
    }

    public class MobileServiceClient : IMobileServiceClient
    {
        readonly HttpClient _http = new HttpClient();
        readonly MobileServiceSyncContext _syncContext;

        public MobileServiceClient(string mobileAppUri)
        {
            if (mobileAppUri == null)
                throw new ArgumentNullException(nameof(mobileAppUri));
            MobileAppUri = new Uri(mobileAppUri.EndsWith("/") ? mobileAppUri : mobileAppUri + "/");
            _syncContext = new MobileServiceSyncContext(this);
        }

        /// <summary>
        /// This property is internal in this stub, while the library's client exposes MobileAppUri
        /// publicly.
        /// </summary>
        internal Uri MobileAppUri { get; }

        public MobileServiceUser CurrentUser { get; set; }

        /// <summary>
        /// In this stub each client instance makes a fresh id, while the library keeps one id per
        /// installation across runs.
        /// </summary>
        public string InstallationId { get; } = Guid.NewGuid().ToString();

        public IMobileServiceSyncContext SyncContext => _syncContext;

        internal MobileServiceSyncContext Context => _syncContext;

        public IMobileServiceSyncTable<T> GetSyncTable<T>() => new MobileServiceSyncTable<T>(this);

        /// <summary>
        /// A template of T's columns: each JSON property of T with a value of its column's type
        /// (text, integer, float, boolean, date, or object/array for JSON text).
        /// </summary>
        public static JObject CreateTableDefinition<T>() => CreateTableDefinition(typeof(T));

        internal static JObject CreateTableDefinition(Type type)
        {
            // A type with no id member is accepted in this stub, because DefineTable adds the id
            // column itself; the library's contract resolver rejects such a type.
            var definition = new JObject();
            if (!(Serializer.ContractResolver.ResolveContract(type) is JsonObjectContract contract))
                throw new ArgumentException($"{type.Name} cannot be stored in a table.");
            foreach (var property in contract.Properties.Where(p => !p.Ignored && p.Readable))
                definition[property.PropertyName] = TemplateValue(property.PropertyType);
            return NormalizeSystemProperties(definition);
        }

        static JToken TemplateValue(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool))
                return new JValue(false);
            if (type.IsEnum || type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(byte)
                || type == typeof(sbyte) || type == typeof(uint) || type == typeof(ushort) || type == typeof(ulong))
                return new JValue(0L);
            if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
                return new JValue(0.0);
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
                return new JValue(DateTimeOffset.MinValue);
            if (type == typeof(string) || type == typeof(Guid) || type == typeof(Uri) || type == typeof(TimeSpan)
                || type == typeof(char) || type == typeof(byte[]) || type == typeof(Type))
                return new JValue(string.Empty);
            return new JObject(); // objects and collections are kept as JSON text
        }

        /// <summary>The table of a type: its name, without the generic arity (TenantSetting&lt;T&gt; → TenantSetting).</summary>
        internal static string ResolveTableName(Type type)
        {
            // Only the CLR type name is used in this stub; the library also honours a table name
            // given by a DataTable or JsonObject title attribute on the type.
            var tick = type.Name.IndexOf('`');
            return tick < 0 ? type.Name : type.Name.Substring(0, tick);
        }

        internal static JsonSerializer Serializer => JsonSerializer.CreateDefault();

        /// <summary>The item's JSON with its id/updatedAt/version/deleted members under their system names.</summary>
        internal static JObject ToJson(object item) => NormalizeSystemProperties(JObject.FromObject(item, Serializer));

        internal static JObject NormalizeSystemProperties(JObject item)
        {
            foreach (var property in item.Properties().ToList())
            {
                var system = MobileServiceSQLiteStore.SystemColumns.FirstOrDefault(c => c.Equals(property.Name, StringComparison.OrdinalIgnoreCase));
                if (system != null && system != property.Name)
                {
                    property.Remove();
                    item[system] = property.Value;
                }
            }
            return item;
        }

        /// <summary>Sends one table request (protocol headers, JSON body) and returns the parsed answer.</summary>
        internal async Task<JToken> SendAsync(HttpMethod method, string relativeUri, JObject body)
        {
            var request = new HttpRequestMessage(method, new Uri(MobileAppUri, relativeUri));
            request.Headers.Add("ZUMO-API-VERSION", "2.0.0");
            var token = CurrentUser?.MobileServiceAuthenticationToken;
            if (token != null)
                request.Headers.Add("X-ZUMO-AUTH", token);
            if (body != null)
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            var response = await _http.SendAsync(request).ConfigureAwait(false);
            var text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new MobileServiceInvalidOperationException(
                    $"The request could not be completed. ({(int)response.StatusCode} {response.ReasonPhrase})", response, text);
            return string.IsNullOrWhiteSpace(text) ? null : MobileServiceSQLiteStore.ParseJson(text);
        }
    }
}
