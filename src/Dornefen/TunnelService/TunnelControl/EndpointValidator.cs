/*
 * Checks a user-entered server string and turns it into a normalised endpoint. An optional scheme
 * prefix is recognised and removed, and the rest must be a canonical public IPv4 address. For any
 * scheme other than the default, the address must also be one of a fixed set that maps to a server
 * name. Results come back through out parameters, and the bool says whether they can be used.
 */
using App.Resources;

namespace TunnelControl
{
    internal static class EndpointValidator
    {
        internal static bool TryParseEndpoint(string input, out string endpoint, out string scheme, out string address, out string serverName)
        {
            System.Net.IPAddress ip;
            byte[] bytes;
            string h;
            // Outputs start from fixed defaults, so a false return still leaves every out
            // parameter assigned.
            address = h = StringTable.GetString0();
            endpoint = h;
            scheme = StringTable.GetString1();
            serverName = null;
            input = input.Trim();
            if (input.StartsWith(StringTable.GetString2(), System.StringComparison.OrdinalIgnoreCase))
            {
                scheme = StringTable.GetString3();
                // Drops a fixed eight characters after the prefix match (six in the next branch)
                // before the remainder is parsed as an address.
                input = input.Substring(8);
            }
            else if (input.StartsWith(StringTable.GetString4(), System.StringComparison.OrdinalIgnoreCase))
            {
                scheme = StringTable.GetString5();
                input = input.Substring(6);
            }
            if (!System.Net.IPAddress.TryParse(input, out ip) || ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || ip.ToString() != input)
            {
                return false;
            }
            bytes = ip.GetAddressBytes();
            // Rejects multicast and above, 0/8, 10/8, loopback, link-local, the 172.16/12 and
            // 192.168/16 private blocks, 100.64/10 shared space and 198.18/15 benchmarking.
            bool isReserved = bytes[0] >= 224 || bytes[0] == 0 || bytes[0] == 10 || bytes[0] == 127
                || (bytes[0] == 169 && bytes[1] == 254)
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168)
                || (bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127)
                || (bytes[0] == 198 && (bytes[1] == 18 || bytes[1] == 19));
            // Also rejects any 192.0.x.x and the 198.51.100 and 203.0.113 documentation blocks.
            if (isReserved || (bytes[0] == 192 && bytes[1] == 0 || (bytes[0] == 198 && bytes[1] == 51 && bytes[2] == 100 || bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113)))
            {
                return false;
            }
            address = ip.ToString();
            // Non-default schemes accept only six fixed addresses, taken in pairs, each pair
            // giving one server name; any other address fails here.
            if (scheme != StringTable.GetString1())
            {
                string o = address;
                if (o == StringTable.GetString6() || o == StringTable.GetString7())
                {
                    h = StringTable.GetString12();
                }
                else if (o == StringTable.GetString8() || o == StringTable.GetString9())
                {
                    h = StringTable.GetString13();
                }
                else if (o == StringTable.GetString10() || o == StringTable.GetString11())
                {
                    h = StringTable.GetString14();
                }
                else
                {
                    h = null;
                }
                serverName = h;
                if (serverName == null)
                {
                    return false;
                }
                // Rebuilds the endpoint from the canonical address, so stray text around the input
                // never reaches the result.
                endpoint = (scheme == StringTable.GetString3() ? StringTable.GetString2() : StringTable.GetString4()) + address;
            }
            else
            {
                endpoint = address;
            }
            return true;
        }
    }
}
