// Stand-in for WMI (System.Management), which Mono does not implement: only the members
// CounterExplorer calls. It answers Win32_PnPEntity queries with the COM ports this machine offers
// the program: under Mono a port "COMn" is opened by that name in the working directory, so each
// entry named COMn there (a device or a link such as socat's pty) is one port.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var result = new ManagementObjectCollection();
            if (query.IndexOf("Win32_PnPEntity", StringComparison.OrdinalIgnoreCase) < 0)
                return result;
            // "Name LIKE '%(COM%'": % is any run of characters, _ any one character.
            var like = Regex.Match(query, @"Name\s+LIKE\s+'([^']*)'", RegexOptions.IgnoreCase);
            Regex filter = like.Success
                ? new Regex("^" + Regex.Escape(like.Groups[1].Value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase)
                : new Regex("");
            var ports = Directory.GetFileSystemEntries(Directory.GetCurrentDirectory(), "COM*")
                .Select(Path.GetFileName).Where(n => Regex.IsMatch(n, @"^COM[0-9]+$"))
                .OrderBy(n => int.Parse(n.Substring(3)));
            foreach (var port in ports)
            {
                var item = new ManagementObject("Win32_PnPEntity.DeviceID=\"" + port + "\"");
                item.properties["Name"] = item.properties["Caption"] = "Serial port (" + port + ")";
                item.properties["Description"] = "Serial port";
                if (filter.IsMatch((string)item.properties["Name"]))
                    result.items.Add(item);
            }
            return result;
        }

        public void Dispose() { } // nothing native is held here
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal readonly List<ManagementObject> items = new List<ManagementObject>();

        public void Dispose() { }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly string path;

        internal ManagementObject(string path)
        {
            this.path = path;
        }

        public object this[string propertyName] { get { return properties[propertyName]; } }

        public override string ToString()
        {
            return path;
        }
    }
}
