// Stand-in for Xam.Plugin.Connectivity: the device reports it is connected.
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public interface IConnectivity
    {
        bool IsConnected { get; }
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        public static bool IsSupported => true;

        public static IConnectivity Current { get; } = new ConnectivityImplementation();
    }

    internal class ConnectivityImplementation : IConnectivity
    {
        public bool IsConnected => true;
    }
}
