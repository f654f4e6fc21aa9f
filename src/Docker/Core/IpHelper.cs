using System;
using System.Linq;
using System.Net;

namespace Docker.Core
{
    /// <summary>
    /// The addresses that vpnkit hands out, taken from the subnet in the settings: the gateway is its
    /// first address, the host the second, and the guests get the third up to the last usable one.
    /// </summary>
    public class IpHelper
    {
        public string VpnkitGatewayIp(Settings settings) => Address(settings, (network, size) => network + 1);
        public string VpnkitHostIp(Settings settings) => Address(settings, (network, size) => network + 2);
        public string VpnkitLowestIp(Settings settings) => Address(settings, (network, size) => network + 3);
        public string VpnkitHighestIp(Settings settings) => Address(settings, (network, size) => network + size - 2);

        /// <summary>
        /// Picks an address from the subnet's network address and its number of addresses.
        /// </summary>
        private static string Address(Settings settings, Func<uint, uint, uint> fromNetwork)
        {
            var parts = settings.VpnKitCidr.Split('/');
            var hostBits = 32 - int.Parse(parts[1]);
            var mask = hostBits == 32 ? 0u : uint.MaxValue << hostBits;
            var bytes = IPAddress.Parse(parts[0]).GetAddressBytes();
            var network = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]) & mask;
            var address = fromNetwork(network, (uint)(1L << hostBits));
            return new IPAddress(BitConverter.GetBytes(address).Reverse().ToArray()).ToString();
        }
    }
}
