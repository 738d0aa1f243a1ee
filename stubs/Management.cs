// Stand-in for WMI (System.Management), which is a part of Windows and not on this machine.
// It answers the one query that Client.cs makes, the command line of a process, from
// /proc/<pid>/cmdline; any other query finds nothing.
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
        }

        public List<Dictionary<string, object>> Get()
        {
            var found = new List<Dictionary<string, object>>();
            var match = Regex.Match(query, @"^select CommandLine from Win32_Process where ProcessId='(\d+)'$");
            var cmdline = match.Success ? string.Format("/proc/{0}/cmdline", match.Groups[1].Value) : "";
            if (File.Exists(cmdline))
            {
                var arguments = File.ReadAllText(cmdline).TrimEnd('\0').Split('\0');
                found.Add(new Dictionary<string, object> { { "CommandLine", string.Join(" ", arguments) } });
            }
            return found;
        }
    }
}
