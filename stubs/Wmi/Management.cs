// Stand-in for WMI, the Windows management service (the System.Management types that EnvInfo calls).
// It answers from a repository folder named by the environment variable WMI_REPOSITORY: one file <class>.xml per class
// (name matched regardless of case), each instance an element whose attributes are its properties.
// Queries: Select * From <class> [Where <property> = '<value>' And <property> >= '<value>' ...], compared as ordinal strings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public override string ToString()
        {
            return Path;
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public override string ToString()
        {
            return Path;
        }
    }

    public class WqlObjectQuery
    {
        public WqlObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }

        public override string ToString()
        {
            return QueryString;
        }
    }

    public class EnumerationOptions
    {
        /// <summary>
        /// No option changes the results in this stub; in System.Management a collection made with
        /// Rewindable false can be walked only once, and Timeout limits the wait.
        /// </summary>
        public bool Rewindable { get; set; }
        public bool ReturnImmediately { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class PropertyData
    {
        public PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> properties;

        public PropertyDataCollection(IEnumerable<PropertyData> properties)
        {
            this.properties = properties.ToList();
        }

        public object this[string name]
        {
            // A property name the instance lacks gives null here, whereas the System.Management
            // indexer returns a PropertyData and throws ManagementException for an unknown name.
            get { return properties.Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Value).FirstOrDefault(); }
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementObject
    {
        internal ManagementObject(ManagementScope scope, EnumerationOptions options, string className, IEnumerable<PropertyData> properties)
        {
            Scope = scope;
            Options = options;
            ClassPath = new ManagementPath(scope + ":" + className);
            SystemProperties = new PropertyDataCollection(new[] { new PropertyData("__CLASS", className) });
            Properties = new PropertyDataCollection(properties);
            Qualifiers = new PropertyDataCollection(new PropertyData[0]);
            // The path names every property here, while a WMI object path names only the key
            // properties.
            Path = new ManagementPath(ClassPath + "." + string.Join(",", Properties.Select(p => p.Name + "=\"" + p.Value + "\"")));
        }

        public ManagementScope Scope { get; private set; }
        public ManagementPath Path { get; private set; }
        public EnumerationOptions Options { get; private set; }
        public ManagementPath ClassPath { get; private set; }
        public PropertyDataCollection Properties { get; private set; }
        public PropertyDataCollection SystemProperties { get; private set; }
        public PropertyDataCollection Qualifiers { get; private set; }
        public ISite Site { get { return null; } }
        public IContainer Container { get { return null; } }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            objects.Clear();
        }
    }

    internal static class Repository
    {
        private static readonly Regex SelectRegex = new Regex(@"^\s*select\s+\*\s*from\s+(?<class>\w+)(\s+where\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ConditionRegex = new Regex(@"^\s*(?<name>\w+)\s*(?<op>>=|=)\s*'(?<value>[^']*)'\s*$");
        private static readonly Regex AndRegex = new Regex(@"\s+and\s+", RegexOptions.IgnoreCase);

        /// <summary>Every instance of the class, as stored in the repository.</summary>
        public static ManagementObjectCollection Instances(ManagementScope scope, EnumerationOptions options, string className)
        {
            return Select(scope, options, className, o => true);
        }

        public static ManagementObjectCollection Query(ManagementScope scope, EnumerationOptions options, string query)
        {
            Match select = SelectRegex.Match(query);
            if (!select.Success)
            {
                throw new ArgumentException("Invalid query: " + query);
            }

            var conditions = new List<Func<PropertyDataCollection, bool>>();
            if (select.Groups["where"].Success)
            {
                foreach (string text in AndRegex.Split(select.Groups["where"].Value))
                {
                    Match condition = ConditionRegex.Match(text);
                    if (!condition.Success)
                    {
                        throw new ArgumentException("Invalid query condition: " + text);
                    }
                    string name = condition.Groups["name"].Value;
                    string value = condition.Groups["value"].Value;
                    bool atLeast = condition.Groups["op"].Value == ">=";
                    conditions.Add(properties =>
                    {
                        var actual = properties[name];
                        if (actual == null)
                        {
                            return false;
                        }
                        // Values are compared as ordinal strings, not by property type as in WQL,
                        // so 10 >= 9 is false here because "1" sorts before "9".
                        int order = string.CompareOrdinal(actual.ToString(), value);
                        return atLeast ? order >= 0 : order == 0;
                    });
                }
            }

            return Select(scope, options, select.Groups["class"].Value, properties => conditions.All(c => c(properties)));
        }

        private static ManagementObjectCollection Select(ManagementScope scope, EnumerationOptions options, string className, Func<PropertyDataCollection, bool> where)
        {
            var result = new List<ManagementObject>();
            string folder = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            string file = folder == null || !Directory.Exists(folder) ? null :
                Directory.GetFiles(folder, "*.xml").FirstOrDefault(f => string.Equals(System.IO.Path.GetFileNameWithoutExtension(f), className, StringComparison.OrdinalIgnoreCase));
            // An unset or missing folder, or a class with no file, gives an empty collection here,
            // whereas WMI reports an invalid class with a ManagementException.
            if (file != null)
            {
                foreach (XElement instance in XDocument.Load(file).Root.Elements())
                {
                    var o = new ManagementObject(scope, options, instance.Name.LocalName,
                        instance.Attributes().Select(a => new PropertyData(a.Name.LocalName, a.Value)));
                    if (where(o.Properties))
                    {
                        result.Add(o);
                    }
                }
            }
            return new ManagementObjectCollection(result);
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementScope Scope { get; set; }
        public WqlObjectQuery Query { get; set; }
        public EnumerationOptions Options { get; set; }

        public ManagementObjectCollection Get()
        {
            return Repository.Query(Scope, Options, Query.QueryString);
        }
    }

    public class ManagementClass
    {
        public ManagementScope Scope { get; set; }
        public ManagementPath Path { get; set; }

        public ManagementObjectCollection GetInstances(EnumerationOptions options)
        {
            return Repository.Instances(Scope, options, Path.Path);
        }
    }
}
