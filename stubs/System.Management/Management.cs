// Stand-in for System.Management (WMI) on non-Windows hosts: the types and members SelbeRia calls.
// Only root\cimv2 exists; queries are answered by LocalMachine from this machine. No StdRegProv (root\default).
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public enum CimType
    {
        None = 0,
        String = 8,
        Boolean = 11,
        UInt8 = 17,
        UInt32 = 19
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ConnectionOptions
    {
        public ImpersonationLevel Impersonation { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path, ConnectionOptions options)
        {
            // The options argument is dropped in this stub; System.Management keeps it as the
            // scope's Options.
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; set; }
        public bool IsConnected { get; private set; }

        public void Connect()
        {
            if (!(Path.Path ?? "").TrimEnd('\\').EndsWith(@"root\cimv2", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace");
            }
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        // A class name alone selects every property of that class.
        public SelectQuery(string queryOrClassName)
            : base(queryOrClassName.TrimStart().StartsWith("select ", StringComparison.OrdinalIgnoreCase) ? queryOrClassName : "SELECT * FROM " + queryOrClassName)
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(string queryString) : this(null, new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this(null, query)
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope ?? new ManagementScope(@"\\.\root\cimv2", null);
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }
            return new ManagementObjectCollection(LocalMachine.Query(query.QueryString));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public PropertyDataCollection Properties => new PropertyDataCollection(this);

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        public object GetPropertyValue(string propertyName)
        {
            object value;
            if (!Values.TryGetValue(propertyName, out value))
            {
                throw new ManagementException("Not found");
            }
            return value;
        }

        public void SetPropertyValue(string propertyName, object value)
        {
            // Any name is accepted and added here, whereas System.Management throws a
            // ManagementException for a property the class lacks.
            Values[propertyName] = value;
        }

        public void Dispose()
        {
        }
    }

    public class PropertyDataCollection
    {
        private readonly ManagementBaseObject owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            this.owner = owner;
        }

        public PropertyData this[string propertyName] => new PropertyData(owner.GetPropertyValue(propertyName));
    }

    public class PropertyData
    {
        internal PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }

        public bool IsArray => Value is Array;

        public CimType Type
        {
            get
            {
                // A null value gives CimType.None here, unlike System.Management, which reports
                // the property's declared type.
                Type t = Value is Array ? Value.GetType().GetElementType() : Value?.GetType();
                return t == typeof(string) ? CimType.String : t == typeof(bool) ? CimType.Boolean
                    : t == typeof(byte) ? CimType.UInt8 : t == typeof(uint) ? CimType.UInt32 : CimType.None;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal string ClassName;
        internal string Key;

        // Every method of the provided classes takes its input through the parameters object.
        public ManagementBaseObject GetMethodParameters(string methodName) => new ManagementBaseObject();

        /// <summary>
        /// The args array is ignored and no parameters are passed, unlike System.Management, which
        /// maps args onto the in-parameters; for SetDNSServerSearchOrder this clears the recorded
        /// list.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args) => LocalMachine.Invoke(this, methodName, null);

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = LocalMachine.Invoke(this, methodName, inParameters);
            return result;
        }
    }

    public class ManagementClass : ManagementObject
    {
        // The only class the project opens this way is StdRegProv, which the stand-in does not provide.
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            throw new ManagementException("Invalid class " + path?.Path);
        }
    }
}
