using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace BravoZa
{
    public static class Ident
    {
        // The machine's name and the MAC address of its first network adapter that has one, hashed.
        public static string Value()
        {
            var mac = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).FirstOrDefault(a => a.Length > 0) ?? "";
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + mac))).ToLower();
        }
    }
}
