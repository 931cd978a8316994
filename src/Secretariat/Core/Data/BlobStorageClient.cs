/*
 * Wraps blob storage access behind a server API that authorises each operation: every call first
 * builds an HttpClient carrying the current auth token, failing early if the user is not signed
 * in. Downloads and uploads are two-step: the server returns a blob URI plus a SAS token (GET for
 * reading, POST for creating), and the data then moves directly to or from storage through
 * CloudBlockBlob using that URI. Deletion is a single server request with no direct storage call.
 * Non-success server responses surface as IOException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json;
using Secretariat.Core.Auth;
using Secretariat.Core.Model;
using Secretariat.Shared.Model;

namespace Secretariat.Core.Data
{
    public class BlobStorageClient : IBlobStorageClient
    {  
        private readonly IAuthenticationController _authController;
        /// <summary>
        /// Appended to ServerUrl with no separator and followed by "/id", so ServerUrl and this
        /// value must together supply the slash between them, or the two path parts run together.
        /// </summary>
        private readonly string _endpoint;
        private readonly ILocations _locations;

        public BlobStorageClient(IAuthenticationController authController, ILocations locations, string endpoint)
        {
            _authController = authController;
            _locations = locations;
            _endpoint = endpoint;
        }

        public async Task DeleteBlob(string id)
        {
            using (var client = BuildApiClient())
            {
                // Only the server is asked to delete; no SAS token is fetched for this operation.
                var response = await client.DeleteAsync($"{_locations.ServerUrl}{_endpoint}/{id}");

                if (!response.IsSuccessStatusCode)
                {
                    throw new IOException($"Failed to retrieve access token with status code {response.StatusCode}.");
                }
            }
        }

        public async Task<Stream> DownloadBlob(string id)
        {
            // The whole blob is buffered in memory before returning, and the caller owns and must
            // dispose the returned stream.
            var stream = new MemoryStream();
            var uri = await GetAccessUriAsync(id);
            var blob = new CloudBlockBlob(uri);
            await blob.DownloadToStreamAsync(stream);
            // Rewinds after the download wrote to the end, so the caller reads from the first byte
            // instead of getting an empty read.
            stream.Position = 0;
            return stream;
        }

        public async Task<string> UploadBlob(string id, Stream stream)
        {
            var uri = await GetCreateUriAsync(id);
            var blob = new CloudBlockBlob(uri);
            // Reads from the stream's current position, so a stream already read to its end
            // uploads nothing.
            await blob.UploadFromStreamAsync(stream);

            // The name comes from the SAS URI the server returned, so it can differ from the id
            // that was requested.
            return blob.Name;
        }

        private async Task<Uri> GetAccessUriAsync(string blobId)
        {
            using (var client = BuildApiClient())
            {
                var response = await client.GetAsync($"{_locations.ServerUrl}{_endpoint}/{blobId}");

                if (!response.IsSuccessStatusCode)
                {
                    throw new IOException($"Failed to retrieve access token with status code {response.StatusCode}.");
                }

                var result = await response.Content.ReadAsStringAsync();
                var sasToken = JsonConvert.DeserializeObject<SasTokenResult>(result);

                // The token is concatenated directly onto the blob URI, so one of the two strings
                // must carry the "?" that starts the query.
                var uri = new Uri($"{sasToken.BlobUri}{sasToken.SasToken}");
                return uri;
            }
        }

        private async Task<Uri> GetCreateUriAsync(string id)
        {
            using (var client = BuildApiClient())
            {
                var response = await client.PostAsync($"{_locations.ServerUrl}{_endpoint}/{id}", null);

                if (!response.IsSuccessStatusCode)
                {
                    throw new IOException($"Failed to get creation token with status code {response.StatusCode}.");
                }

                var result = await response.Content.ReadAsStringAsync();
                var sasToken = JsonConvert.DeserializeObject<SasTokenResult>(result);

                var uri = new Uri($"{sasToken.BlobUri}{sasToken.SasToken}");
                return uri;
            }
        }

        /// <summary>
        /// Each call creates a new client, and the using blocks in the callers dispose it.
        /// </summary>
        private HttpClient BuildApiClient()
        {
            if (!_authController.IsAuthenticated)
            {
                throw new InvalidOperationException("Client must be authenticated to use blob storage.");
            }

            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("ZUMO-API-VERSION", "2.0.0");
            client.DefaultRequestHeaders.Add("X-ZUMO-AUTH", _authController.Token);
            return client;
        }
    }
}
