// Stand-in for Windows' WMI (System.Management), compiled into LanleTro.exe off Windows: only what
// USBWatcher calls. The instances of a class are the lines of the file DEVICES_DIR/<class name>,
// each line Property=Value pairs separated by tabs; no DEVICES_DIR or no file means no instances.
// A query "Select * From C where P like 'pattern'" keeps those whose P matches (% for any run).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
        }

        /// <summary>
        /// An absent property gives null in this stub, unlike WMI, whose GetPropertyValue throws a
        /// ManagementException for an unknown name.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            object value;
            return properties.TryGetValue(propertyName, out value) ? value : null;
        }
    }

    class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(Dictionary<string, object> properties) : base(properties)
        {
        }
    }

    class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        private readonly List<ManagementBaseObject> instances;

        internal ManagementObjectCollection(List<ManagementBaseObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Releases nothing in this stub, unlike WMI, whose collection frees its COM objects on
        /// Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        internal static ManagementObjectCollection Read(string className, Predicate<ManagementBaseObject> keep)
        {
            List<ManagementBaseObject> instances = new List<ManagementBaseObject>();
            string devicesDir = Environment.GetEnvironmentVariable("DEVICES_DIR");
            string classFile = String.IsNullOrEmpty(devicesDir) ? null : Path.Combine(devicesDir, className);
            if (classFile != null && File.Exists(classFile))
            {
                foreach (string line in File.ReadAllLines(classFile))
                {
                    Dictionary<string, object> properties = new Dictionary<string, object>();
                    foreach (string pair in line.Split('\t'))
                    {
                        int equals = pair.IndexOf('=');
                        if (equals > 0)
                        {
                            // Every value is kept as a string here, unlike WMI, which returns
                            // typed values such as integers.
                            properties[pair.Substring(0, equals)] = pair.Substring(equals + 1);
                        }
                    }
                    ManagementObject instance = new ManagementObject(properties);
                    if (properties.Count > 0 && keep(instance))
                    {
                        instances.Add(instance);
                    }
                }
            }
            return new ManagementObjectCollection(instances);
        }
    }

    class ManagementClass : IDisposable
    {
        private readonly string className;

        public ManagementClass(string className)
        {
            this.className = className;
        }

        public ManagementObjectCollection GetInstances()
        {
            return ManagementObjectCollection.Read(className, instance => true);
        }

        public void Dispose()
        {
        }
    }

    class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex select = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)\s+where\s+(\w+)\s+like\s+'(.*)'\s*$", RegexOptions.IgnoreCase);
        private readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        /// <summary>
        /// Only the single select-where-like form is accepted, with % as the only wildcard. WMI
        /// runs any WQL query, and its LIKE also accepts _ and brackets.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match query = select.Match(queryString);
            if (!query.Success)
            {
                throw new ArgumentException("Unsupported query: " + queryString);
            }
            string property = query.Groups[2].Value;
            Regex like = new Regex("^" + Regex.Escape(query.Groups[3].Value).Replace("%", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return ManagementObjectCollection.Read(query.Groups[1].Value, instance =>
            {
                string value = instance.GetPropertyValue(property) as string;
                return value != null && like.IsMatch(value);
            });
        }

        public void Dispose()
        {
        }
    }
}
