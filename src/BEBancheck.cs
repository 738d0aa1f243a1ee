/*
 * Turns a 64-bit player ID into a BattlEye GUID and asks the BattlEye master for it over UDP.
 * Every failure gives an empty string: a non-numeric ID, a timeout, a socket error or a reply that
 * does not echo the challenge.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BravoZa
{
    public static class BEBancheck
    {
        // Asks the BattlEye master whether the player holds a global ban: answers the ban's reason, or "".
        public static string be_bancheck(string server, int port, string steamId)
        {
            try
            {
                ulong steamId64;
                // A non-numeric ID returns "" before any network traffic.
                if (!ulong.TryParse(steamId, out steamId64))
                {
                    return "";
                }
                // The hash input is 10 bytes: 'B', 'E', then the ID's 8 bytes with the least
                // significant first. For example, 0x0102030405060708 gives 08 07 06 05 04 03 02
                // 01.
                var guidInput = new byte[10];
                guidInput[0] = (byte)'B';
                guidInput[1] = (byte)'E';
                for (int i = 0; i < 8; i++)
                {
                    guidInput[2 + i] = (byte)(steamId64 >> (8 * i));
                }
                // The MD5 digest in lowercase hex is 32 characters.
                var guid = Convert.ToHexString(MD5.HashData(guidInput)).ToLower();

                var challenge = new byte[4];
                Random.Shared.NextBytes(challenge);
                // The request is the 4 random challenge bytes, a byte 1, then the 32-character
                // GUID, 37 bytes in all.
                var request = challenge.Concat(new byte[] { 1 }).Concat(Encoding.ASCII.GetBytes(guid)).ToArray();
                using (var udpClient = new UdpClient())
                {
                    // After one second Receive throws, and the catch turns that into "".
                    udpClient.Client.ReceiveTimeout = 1000;
                    udpClient.Connect(string.Format("{0}.battleye.com", server), port);
                    udpClient.Send(request, request.Length);
                    var remote = new IPEndPoint(IPAddress.Any, 0);
                    var answer = udpClient.Receive(ref remote);
                    // A reply of exactly the 4 challenge bytes yields "", meaning no ban.
                    if (answer.Length >= 4 && answer.Take(4).SequenceEqual(challenge))
                    {
                        return Encoding.ASCII.GetString(answer, 4, answer.Length - 4);
                    }
                }
            }
            catch
            { }
            return "";
        }
    }
}
