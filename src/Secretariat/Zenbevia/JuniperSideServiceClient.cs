/*
 * Forwards each call unchanged through the WCF channel that ClientBase creates from the binding
 * and endpoint address passed to the constructor.
 */
namespace Secretariat.Zenbevia
{
    using System.ServiceModel;

    public class JuniperSideServiceClient : ClientBase<IJuniperSideService>, IJuniperSideService
    {
        public JuniperSideServiceClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public void SendImage(byte[] ImageData, string ImageSettings, string ImageMeasures)
        {
            // Any communication error from the remote endpoint surfaces as an exception from
            // Channel; this method does not retry.
            Channel.SendImage(ImageData, ImageSettings, ImageMeasures);
        }

        public string Ping()
        {
            return Channel.Ping();
        }
    }
}
