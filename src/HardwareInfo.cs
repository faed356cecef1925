/*
 * Chooses one network adapter to identify the machine and returns its MAC address as six uppercase
 * hex pairs joined by colons. Adapters must be up, not loopback or tunnel, have a 6-byte address
 * and pass the IsVirtual name check; the empty string is returned when no adapter qualifies.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace TorraLia.HuginS1
{
    public static class HardwareInfo
    {
        public static string GetPrimaryMacAddress()
        {
            var physical = (from n in NetworkInterface.GetAllNetworkInterfaces()
                            where n.OperationalStatus == OperationalStatus.Up
                            where n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                            where n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                            where n.GetPhysicalAddress().GetAddressBytes().Length == 6
                            where !IsVirtual(n)
                            orderby n.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(IPAddress.Any)) descending,
                                    (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? 1 : 0)
                            select n).ToList();

            // The fallback ignores status and the virtual filter, so it can return a down or
            // virtual adapter's address.
            var selected = physical.FirstOrDefault()
                           ?? NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.GetPhysicalAddress().GetAddressBytes().Length == 6);

            return selected == null ? "" : string.Join(":", selected.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }

        private static bool IsVirtual(NetworkInterface n)
        {
            // Matching is case-insensitive on description plus name, so any adapter containing one
            // of these words is skipped.
            string s = (n.Description + " " + n.Name).ToLowerInvariant();
            return s.Contains("virtual") || s.Contains("vmware") || s.Contains("hyper-v") || s.Contains("vpn") || s.Contains("tap-") || s.Contains("bluetooth") || s.Contains("loopback") || s.Contains("vethernet");
        }
    }
}
