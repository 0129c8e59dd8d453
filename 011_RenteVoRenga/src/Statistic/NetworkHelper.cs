/*
 * Lists the hardware addresses of all non-loopback network interfaces, each written as hex byte
 * pairs joined by dashes.
 */
using System.Net.NetworkInformation;

namespace RenteVo.Renga.Statistic;

public static class NetworkHelper
{
    private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public static List<string> GetAllMacAddresses()
    {
        var macs = new List<string>();

        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            var mac = nic.GetPhysicalAddress();
            // Interfaces that report no physical address are skipped.
            if (mac == null || mac.GetAddressBytes().Length == 0)
                continue;

            var rawMac = mac.ToString(); // 比如 "005056C00008"
            macs.Add(FormatMacAddress(rawMac));
        }

        return macs;
    }

    private static string FormatMacAddress(string rawMac)
    {
        // Splits the hex text into pairs, so "A1B2C3" becomes "A1-B2-C3"; Length / 2 rounds down,
        // so an odd trailing digit is dropped.
        return string.Join("-", Enumerable.Range(0, rawMac.Length / 2)
            .Select(i => rawMac.Substring(i * 2, 2)));
    }
}
