/*
 * Keeps a map from player ID to ban reason in memory. UpdateBanList reloads it from the web
 * service's bans.php, and CheckBan looks an ID up and formats the answer.
 */
using System;
using System.Collections.Generic;

namespace BravoZa
{
    public static class Bans
    {
        /// <summary>
        /// The map is only ever replaced whole, so CheckBan sees either the old list or the new
        /// one.
        /// </summary>
        private static Dictionary<string, string> BanList = new Dictionary<string, string>();

        public static void UpdateBanList()
        {
            try
            {
                var webClient = new System.Net.WebClient();
                webClient.Headers.Clear();
                webClient.Headers.Add("user-agent", "valdeRia DLL");
                var lines = webClient.DownloadString(Client.valdeRiaURL + "bans.php").Split(new char[] { '\n' });
                webClient.Dispose();
                var banList = new Dictionary<string, string>();
                foreach (var line in lines)
                {
                    // The line splits at the first ';' only, so a reason may itself contain ';'.
                    // Lines without ';' are dropped.
                    var split = line.Trim().Split(new char[] { ';' }, 2);
                    if (split.Length == 2)
                    {
                        // When an ID appears twice, the later line wins.
                        banList[split[0]] = split[1];
                    }
                }
                // Swapped in only after a full parse. A failed download keeps the previous list.
                BanList = banList;
            }
            catch (Exception e)
            {
                Client.fn_logwriter(string.Format("UpdateBanList ERROR: {0}", e.Message));
            }
        }

        public static string CheckBan(string uid)
        {
            string reason;
            if (BanList.TryGetValue(uid, out reason))
            {
                // For example, uid "42" with reason "Cheating" gives [1,"42","Cheating"].
                return string.Format("[1,\"{0}\",\"{1}\"]", uid, reason);
            }
            return "";
        }
    }
}
