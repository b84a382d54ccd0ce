using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the client channel of contract T from an endpoint of the calling program's .config
    /// (system.serviceModel/client) and the remote address to call, as a generated WCF client
    /// would. The channel is an IClientChannel, which KNmExvac.Dispose closes.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string endpointConfigurationName, string remoteAddress)
        {
            Channel = new ChannelFactory<T>(endpointConfigurationName, new EndpointAddress(remoteAddress)).CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
