/*
 * WCF contract this side exposes: one operation accepts image bytes with settings and measures
 * text, the other answers a ping.
 */
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace Secretariat.Zenbevia
{
    [ServiceContract]
    [ComVisible(false)]
    public interface IJuniperSideService
    {
        [OperationContract]
        void SendImage(byte[] ImageData, string ImageSettings, string ImageMeasures);
        [OperationContract]
        string Ping();
    }
}
