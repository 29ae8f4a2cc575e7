// Stand-in for the Configuration Manager site's WMI provider (System.Management; Mono's own throws
// NotImplemented). Namespaces are filled by ManagementScope.AddInstances, the stand-in's own call;
// a query "SELECT * FROM <class> [WHERE <property> = <value>]" is answered from them, and the
// methods GetCIDocuments and GetCIDocumentBody from the documents given to an instance. Not WMI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class ManagementScope
    {
        private static readonly Dictionary<string, List<ManagementObject>> Namespaces =
            new Dictionary<string, List<ManagementObject>>(StringComparer.OrdinalIgnoreCase);

        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }

        /// <summary>
        /// The stand-in's own call: adds instances to the namespace at the path.
        /// </summary>
        public static void AddInstances(string path, params ManagementObject[] instances)
        {
            if (!Namespaces.ContainsKey(path))
            {
                Namespaces[path] = new List<ManagementObject>();
            }
            Namespaces[path].AddRange(instances);
        }

        public void Connect()
        {
            if (!Namespaces.ContainsKey(Path.Path))
            {
                throw new ManagementException("Invalid namespace " + Path.Path);
            }
        }

        internal IEnumerable<ManagementObject> Instances
        {
            get { return Namespaces[Path.Path]; }
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex Select = new Regex(@"^SELECT \* FROM (\w+)(?: WHERE (\w+) = '?([^']*)'?)?$", RegexOptions.IgnoreCase);
        private readonly ManagementScope _scope;
        private readonly SelectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            _scope = scope;
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            var query = Select.Match(_query.QueryString.Trim());
            if (!query.Success)
            {
                throw new ManagementException("Invalid query " + _query.QueryString);
            }
            var result = new ManagementObjectCollection();
            result.AddRange(_scope.Instances.Where(o => string.Equals(o.ClassName, query.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                && (!query.Groups[2].Success || string.Equals(Convert.ToString(o[query.Groups[2].Value], CultureInfo.InvariantCulture), query.Groups[3].Value, StringComparison.OrdinalIgnoreCase))));
            return result;
        }
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class PropertyDataCollection
    {
        private readonly Dictionary<string, object> _values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            _values = values;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                object value;
                if (!_values.TryGetValue(propertyName, out value))
                {
                    throw new ManagementException("Not found: " + propertyName);
                }
                return new PropertyData(value);
            }
        }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(Values); }
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Values[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly IDictionary<string, string> _documents;

        /// <summary>
        /// The stand-in's own constructor: an instance of the class with its properties and its
        /// documents by id; a document with a null body cannot be read.
        /// </summary>
        public ManagementObject(string className, IDictionary<string, object> properties, IDictionary<string, string> documents)
        {
            ClassName = className;
            foreach (var property in properties)
            {
                Values[property.Key] = property.Value;
            }
            _documents = documents;
        }

        internal string ClassName { get; private set; }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return new ManagementBaseObject();
        }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            var result = new ManagementBaseObject();
            string body = null;
            switch (methodName)
            {
                case "GetCIDocuments":
                    result["DocCIID"] = _documents.Keys.Select(k => Convert.ToUInt32(this["CI_ID"], CultureInfo.InvariantCulture)).ToArray();
                    result["DocumentID"] = _documents.Keys.ToArray();
                    result["DocumentType"] = _documents.Keys.Select(k => 0).ToArray();
                    result["ReturnValue"] = 0u;
                    break;
                case "GetCIDocumentBody":
                    _documents.TryGetValue((string)inParameters["DocumentID"], out body);
                    result["Document"] = body;
                    result["ReturnValue"] = body == null ? 1u : 0u;
                    break;
                default:
                    throw new ManagementException("Method not found: " + methodName);
            }
            return result;
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Reads a DMTF date (yyyymmddHHMMSS.mmmmmmsUUU, UUU the offset from UTC in minutes) as
        /// local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            var local = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
