using WAFdbComponents;

namespace Dradelor.CloudPAT.Utils.Utils
{
    public static class IPAddress
    {
        /// <summary>
        /// The dotted IPv4 address as a number, e.g. 1.2.3.4 gives 16909060.
        /// </summary>
        public static long IP2Long(string ipAddress)
        {
            long result = 0;
            foreach (var part in System.Net.IPAddress.Parse(ipAddress.Trim()).GetAddressBytes())
            {
                result = result * 256 + part;
            }
            return result;
        }

        /// <summary>
        /// The current request's client address in IPv4 form.
        /// </summary>
        public static string GetIPv4Address()
        {
            var address = System.Net.IPAddress.Parse(CurrentRequest.GetCurrentRequest().UserHostAddress);
            if (System.Net.IPAddress.IPv6Loopback.Equals(address))
            {
                return System.Net.IPAddress.Loopback.ToString();
            }
            return address.IsIPv4MappedToIPv6 ? address.MapToIPv4().ToString() : address.ToString();
        }
    }
}
