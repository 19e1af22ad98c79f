using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace PdfSigning2
{
    /// <summary>
    /// The node id the components report for Config("NodeID") and in the licence message: an
    /// identifier of this machine, taken from its name and the address of its first network
    /// adapter, so that it stays the same across runs.
    /// </summary>
    internal static class NodeInfo
    {
        private static string nodeId;

        internal static string GetNodeId()
        {
            if (nodeId == null)
            {
                string adapter = "";
                try
                {
                    adapter = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .Select(n => n.GetPhysicalAddress().ToString())
                        .FirstOrDefault(a => a.Length > 0) ?? "";
                }
                catch (NetworkInformationException)
                {
                }
                byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + adapter));
                nodeId = Convert.ToHexString(hash, 0, 8);
            }
            return nodeId;
        }
    }
}
