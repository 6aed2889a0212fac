// Stand-in for System.Management's WMI queries, which Mono does not implement. It answers
// "SELECT ... FROM Win32_PnPEntity WHERE Name LIKE '...' [OR Name LIKE '...']" from the device
// nodes under HKLM\SYSTEM\CurrentControlSet\Enum in the registry (Mono's, rooted where
// MONO_REGISTRY_PATH says), where the usbip stand-in creates them on attach.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public sealed class ManagementObjectSearcher : IDisposable
    {
        readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var found = new ManagementObjectCollection();
            var m = Regex.Match(_query, @"\bFROM\s+(\w+)(.*)$", RegexOptions.IgnoreCase);
            if (!m.Success || !m.Groups[1].Value.Equals("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase)) return found;
            var likes = Regex.Matches(m.Groups[2].Value, @"Name\s+LIKE\s+'([^']*)'", RegexOptions.IgnoreCase).Cast<Match>()
                .Select(l => new Regex("^" + Regex.Escape(l.Groups[1].Value).Replace("%", ".*") + "$", RegexOptions.IgnoreCase)).ToList();
            using (var e = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum"))
                foreach (string bus in e == null ? new string[0] : e.GetSubKeyNames())
                    using (var b = e.OpenSubKey(bus))
                        foreach (string dev in b.GetSubKeyNames())
                            using (var d = b.OpenSubKey(dev))
                                foreach (string inst in d.GetSubKeyNames())
                                    using (var k = d.OpenSubKey(inst))
                                    {
                                        string name = Convert.ToString(k.GetValue("DeviceDesc"));
                                        name = name.Substring(name.IndexOf(';') + 1);
                                        if (likes.Count == 0 || likes.Any(l => l.IsMatch(name)))
                                            found.Add(new ManagementObject { ["Name"] = name });
                                    }
            return found;
        }

        public void Dispose()
        {
        }
    }

    public sealed class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public sealed class ManagementObject : Dictionary<string, object>
    {
    }
}
