/*
 * WCF contract with a single operation taking a name and returning a string.
 */
using System.ServiceModel;

namespace Secretariat.Zenbevia
{
    [ServiceContract]
    public interface IZenbeviaSideService
    {
        [OperationContract]
        string SayHello(string name);
    }

}
