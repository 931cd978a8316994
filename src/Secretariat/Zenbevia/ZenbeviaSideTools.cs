/*
 * Client-side helper that finds an IJuniperSideService endpoint by UDP discovery and sends images
 * to it through a JuniperSideServiceClient. It keeps the endpoint and client between calls and
 * rediscovers after a failure.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using LorroMex.Logging;

namespace Secretariat.Zenbevia
{
    public class ZenbeviaSideTools : IDisposable
    {
        private JuniperSideServiceClient? _client;
        private DiscoveryClient? _discoveryClient;

        public ZenbeviaSideTools(ILogger logger)
        {
            this.Logger = logger;
        }

        public ILogger Logger { get; }
        public EndpointAddress? EndpointAddress { get; private set; }
        /// <summary>
        /// Waits up to 3 s for one matching endpoint and returns its address, or null when none
        /// answers. The discovery client is made lazily and reused.
        /// </summary>
        public EndpointAddress? DiscoverEndpoint()
        {
            _discoveryClient ??= new DiscoveryClient(new UdpDiscoveryEndpoint());
            var criteria = new FindCriteria(typeof(IJuniperSideService))
            {
                MaxResults = 1,
                Duration = new TimeSpan(0, 0, 0, 3)
            };
            var response = _discoveryClient.Find(criteria);
            if (response.Endpoints.Count > 0)
            {
                var endpoint = response.Endpoints[0].Address;
                Logger.Debug("Discovered endpoint " + endpoint);
                return endpoint;
            }
            Logger.Debug("No juniper service endpoints discovered");
            return null;
        }

        /// <summary>
        /// A faulted or closed client is aborted and the endpoint forgotten, forcing a fresh
        /// discovery. With no endpoint found, the image is dropped with a warning; exceptions from
        /// the send itself propagate.
        /// </summary>
        public void SendImage(byte[] imageData, string imageSettings, string imageMeasures)
        {
            if (_client != null && (_client.State == CommunicationState.Faulted || _client.State == CommunicationState.Closed))
            {
                _client.Abort();
                _client = null;
                EndpointAddress = null;
            }
            if (EndpointAddress == null)
                EndpointAddress = DiscoverEndpoint();
            if (EndpointAddress != null)
            {
                if (_client == null)
                    _client = new JuniperSideServiceClient(new BasicHttpBinding(), EndpointAddress);
                _client.SendImage(imageData, imageSettings, imageMeasures);
                return;
            }
            Logger.Warn("endpointAddress is NULL !");
        }


        /// <summary>
        /// Releases the client and discovery client if they were ever created.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable?)_client)?.Dispose();
            ((IDisposable?)_discoveryClient)?.Dispose();
        }
    }
}
