// Stand-in for System.Management off Windows: the Windows spooler's WMI classes (Win32_Printer,
// Win32_PrintJob) are read from a JSON repository file, {"Win32_PrintJob": [{"Name": "PDF, 1", ...}]},
// at the path in WMI_REPOSITORY, else wmi-repository.json beside the app.
using System.Collections;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private static readonly Regex Query = new Regex(
            @"^SELECT \* FROM (\w+)(?: Where (\w+) = '((?:[^'\\]|\\.)*)')?$", RegexOptions.IgnoreCase);

        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only SELECT * FROM a class, with at most one Where property = 'value' test, is
            // understood here. Other WQL that System.Management accepts, such as a property list
            // or AND, throws ManagementException.
            var match = Query.Match(_queryString);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query " + _queryString);
            }
            var className = match.Groups[1].Value;
            var objects = Repository.Read().GetValueOrDefault(className, new List<Dictionary<string, JsonElement>>())
                .Select(properties => new ManagementObject(className, properties));
            if (match.Groups[2].Success)
            {
                var value = Regex.Replace(match.Groups[3].Value, @"\\(.)", "$1");
                // A Where on a property that no instance lists matches nothing here, because
                // missing properties read as null; WMI rejects a property that the class lacks as
                // an invalid query.
                objects = objects.Where(o => string.Equals(o.Properties[match.Groups[2].Value].Value?.ToString(), value, StringComparison.OrdinalIgnoreCase));
            }
            return new ManagementObjectCollection(objects.ToList());
        }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public int Count => _objects.Count;

        public IEnumerator<ManagementObject> GetEnumerator() => _objects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly string _className;

        internal ManagementObject(string className, Dictionary<string, JsonElement> properties)
        {
            _className = className;
            Properties = new PropertyDataCollection(properties);
        }

        public PropertyDataCollection Properties { get; }

        /// <summary>Removes this instance (found by its key, Name) from the repository.</summary>
        public void Delete()
        {
            var name = Properties["Name"].Value?.ToString();
            Repository.Change(classes =>
            {
                if (classes.TryGetValue(_className, out var instances))
                {
                    instances.RemoveAll(i => i.TryGetValue("Name", out var n) && n.ToString() == name);
                }
            });
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly Dictionary<string, JsonElement> _properties;

        internal PropertyDataCollection(Dictionary<string, JsonElement> properties)
        {
            _properties = properties;
        }

        /// <summary>A property the file leaves out is there with a null value, as in WMI.</summary>
        public PropertyData this[string propertyName] =>
            new PropertyData(propertyName, _properties.TryGetValue(propertyName, out var value) ? value : default);

        public IEnumerator<PropertyData> GetEnumerator() =>
            _properties.Select(p => new PropertyData(p.Key, p.Value)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PropertyData
    {
        internal PropertyData(string name, JsonElement value)
        {
            Name = name;
            // Numbers, booleans, arrays and objects come back as their raw JSON text, a string,
            // while System.Management gives typed values such as UInt32 or Boolean.
            Value = value.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => null,
                JsonValueKind.String => value.GetString(),
                _ => value.GetRawText(),
            };
        }

        public string Name { get; }

        public object? Value { get; }
    }

    internal static class Repository
    {
        private static readonly object Lock = new object();

        private static string FilePath =>
            Environment.GetEnvironmentVariable("WMI_REPOSITORY") ?? Path.Combine(AppContext.BaseDirectory, "wmi-repository.json");

        internal static Dictionary<string, List<Dictionary<string, JsonElement>>> Read()
        {
            lock (Lock)
            {
                if (!File.Exists(FilePath))
                {
                    return new Dictionary<string, List<Dictionary<string, JsonElement>>>();
                }
                return JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, JsonElement>>>>(File.ReadAllText(FilePath))
                       ?? new Dictionary<string, List<Dictionary<string, JsonElement>>>();
            }
        }

        internal static void Change(Action<Dictionary<string, List<Dictionary<string, JsonElement>>>> change)
        {
            lock (Lock)
            {
                var classes = Read();
                change(classes);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(classes));
            }
        }
    }
}
