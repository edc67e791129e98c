using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace AlbeRo.Viper.Utils
{
    public static class MiscTools
    {
        /// <summary>
        /// The IPv4 address of this machine on its first working network interface
        /// other than loopback; 127.0.0.1 when there is none.
        /// </summary>
        public static string LocalIPAddress()
        {
            var address = UnicastIPv4Addresses()
                .FirstOrDefault(a => !IPAddress.IsLoopback(a.Address));
            return address == null ? IPAddress.Loopback.ToString() : address.Address.ToString();
        }

        /// <summary>
        /// The IPv4 address of this machine by which `remoteIp` reaches it: the one in the
        /// same subnet, 127.0.0.1 for a loopback address, else LocalIPAddress().
        /// </summary>
        public static string GetLocalIPAddressMatching(string remoteIp)
        {
            IPAddress remote;
            if (!IPAddress.TryParse(remoteIp, out remote))
                return LocalIPAddress();
            if (IPAddress.IsLoopback(remote))
                return IPAddress.Loopback.ToString();

            byte[] remoteBytes = remote.GetAddressBytes();
            foreach (UnicastIPAddressInformation info in UnicastIPv4Addresses())
            {
                byte[] local = info.Address.GetAddressBytes();
                byte[] mask = info.IPv4Mask == null ? new byte[4] : info.IPv4Mask.GetAddressBytes();
                if (remoteBytes.Length == 4 && Enumerable.Range(0, 4).All(i => (local[i] & mask[i]) == (remoteBytes[i] & mask[i])))
                    return info.Address.ToString();
            }
            return LocalIPAddress();
        }

        private static UnicastIPAddressInformation[] UnicastIPv4Addresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .ToArray();
        }
    }
}
