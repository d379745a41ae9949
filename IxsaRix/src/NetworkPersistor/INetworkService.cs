/*
 * Contract for sending a string payload asynchronously, reporting through a
 * NetworkService.CallBack.
 */
namespace IxsaRix.NetworkPersistor
{
    interface INetworkService
    {
        void SendAsync(string payload, NetworkService.CallBack callBack);
    }
}
