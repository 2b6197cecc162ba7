// Stand-in for Windows Management Instrumentation: the System.Management client API that the project calls
// (scopes, queries, searchers, objects, classes, properties, methods, errors), working on the stand-in's repository.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace System.Management
{
    public enum CimType
    {
        None = 0, SInt16 = 2, SInt32 = 3, Real32 = 4, Real64 = 5, String = 8, Boolean = 11, Object = 13, SInt8 = 16, UInt8 = 17,
        UInt16 = 18, UInt32 = 19, SInt64 = 20, UInt64 = 21, DateTime = 101, Reference = 102, Char16 = 103
    }

    public enum TextFormat
    {
        CimDtd20 = 1, WmiDtd20 = 2
    }

    public enum AuthenticationLevel
    {
        PacketPrivacy = 6
    }

    public enum ImpersonationLevel
    {
        Impersonate = 3
    }

    public enum ManagementStatus
    {
        Failed = unchecked((int)0x80041001),
        NotFound = unchecked((int)0x80041002),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E),
        InvalidObjectPath = unchecked((int)0x8004103A)
    }

    /// <summary>A WMI error; the message is WMI's text for the status.</summary>
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
            ErrorCode = ManagementStatus.Failed;
        }

        internal ManagementException(ManagementStatus status) : base(Text(status))
        {
            ErrorCode = status;
        }

        static string Text(ManagementStatus status)
        {
            switch (status)
            {
                case ManagementStatus.NotFound: return "Not found ";
                case ManagementStatus.InvalidNamespace: return "Invalid namespace ";
                case ManagementStatus.InvalidQuery: return "Invalid query ";
                case ManagementStatus.InvalidMethod: return "Invalid method ";
                case ManagementStatus.InvalidObjectPath: return "Invalid object path ";
            }
            return "Generic failure ";
        }

        public ManagementStatus ErrorCode { get; private set; }
    }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class EnumerationOptions
    {
    }

    public class InvokeMethodOptions
    {
        /// <summary>
        /// Context and timeout are dropped in this stub, unlike System.Management, whose
        /// InvokeMethodOptions keeps them as its Context and Timeout properties.
        /// </summary>
        public InvokeMethodOptions(object context, TimeSpan timeout)
        {
        }
    }

    public class ManagementOperationObserver
    {
    }

    /// <summary>A host and namespace: <c>\\server\root\ns</c>, <c>root\ns</c> (local host) or <c>\\server</c> (root\cimv2).</summary>
    public class ManagementScope
    {
        internal readonly string Server = ".", Ns = @"root\cimv2";

        public ManagementScope(string path) : this(path, null)
        {
        }

        /// <summary>
        /// The options are ignored in this stub, unlike System.Management, which uses their
        /// authentication level, impersonation level and timeout when it connects to the host.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            string s = (path ?? "").Replace('/', '\\');
            if (s.StartsWith(@"\\"))
            {
                int e = s.IndexOf('\\', 2);
                Server = e < 0 ? s.Substring(2) : s.Substring(2, e - 2);
                s = e < 0 ? "" : s.Substring(e + 1);
            }
            if (s != "")
                Ns = s;
        }

        public bool IsConnected { get; private set; }

        /// <summary>Fails as WMI does when the host or the namespace is unknown.</summary>
        public void Connect()
        {
            lock (Repository.Sync)
                Repository.Current.Namespace(Server, Ns);
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public virtual string QueryString { get; set; }
    }

    public class ManagementObjectSearcher : Component
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope ?? new ManagementScope(null);
            this.query = query;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectCollection Get()
        {
            lock (Repository.Sync)
                return new ManagementObjectCollection(Wql.Run(Repository.Current.Namespace(scope.Server, scope.Ns), query.QueryString));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        /// <summary>
        /// Does nothing in this stub, unlike System.Management, where Dispose releases the
        /// collection's underlying WMI enumerator.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class PropertyData
    {
        object value;

        internal PropertyData(string name, CimType type, bool isArray, object value, bool isKey)
        {
            Name = name;
            Type = type;
            IsArray = isArray;
            this.value = value;
            IsKey = isKey;
        }

        internal bool IsKey;

        public string Name { get; private set; }
        public CimType Type { get; private set; }
        public bool IsArray { get; private set; }

        /// <summary>The value, in the CLR type of the CIM type; a value set is converted to it.</summary>
        public object Value
        {
            get { return value; }
            set { this.value = Cim.Coerce(value, Type, IsArray); }
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly List<PropertyData> props;

        internal PropertyDataCollection(List<PropertyData> props)
        {
            this.props = props;
        }

        public virtual PropertyData this[string propertyName]
        {
            get
            {
                PropertyData p = props.FirstOrDefault(x => Cim.Same(x.Name, propertyName));
                if (p == null)
                    throw new ManagementException(ManagementStatus.NotFound);
                return p;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return props.GetEnumerator();
        }
    }

    /// <summary>
    /// An instance, class, embedded object or method parameter set: its class and properties. Setting a property that
    /// it lacks adds it, typed from the value (the stand-in knows no class schemas).
    /// </summary>
    public class ManagementBaseObject : Component
    {
        internal string ClassName, Server, Namespace, FixedRelPath;
        internal bool IsClass;
        internal readonly List<PropertyData> Props = new List<PropertyData>();

        internal ManagementBaseObject()
        {
        }

        /// <summary>Reads the object from the repository if it is only bound to a path so far.</summary>
        internal virtual void Ensure()
        {
        }

        internal string RelPath
        {
            get { return FixedRelPath ?? (IsClass ? ClassName : Cim.RelPath(ClassName, Props)); }
        }

        internal virtual string FullPath
        {
            get { return Server == null ? null : @"\\" + Server + @"\" + Namespace + ":" + RelPath; }
        }

        internal PropertyData Find(string name)
        {
            Ensure();
            return Props.FirstOrDefault(p => Cim.Same(p.Name, name));
        }

        public object this[string propertyName]
        {
            get { return GetPropertyValue(propertyName); }
            set { SetPropertyValue(propertyName, value); }
        }

        public virtual PropertyDataCollection Properties
        {
            get
            {
                Ensure();
                return new PropertyDataCollection(Props);
            }
        }

        public object GetPropertyValue(string propertyName)
        {
            if (propertyName.StartsWith("__"))
            {
                Ensure();
                switch (propertyName.ToUpperInvariant())
                {
                    case "__CLASS": return ClassName;
                    case "__PATH": return FullPath;
                    case "__RELPATH": return Server == null ? null : RelPath;
                    case "__SERVER": return Server;
                    case "__NAMESPACE": return Namespace;
                }
            }
            PropertyData p = Find(propertyName);
            if (p == null)
                throw new ManagementException(ManagementStatus.NotFound);
            return p.Value;
        }

        public void SetPropertyValue(string propertyName, object propertyValue)
        {
            PropertyData p = Find(propertyName);
            if (p != null)
                p.Value = propertyValue;
            else
            {
                bool array;
                CimType type = Cim.Infer(propertyValue, out array);
                Props.Add(new PropertyData(propertyName, type, array, Cim.Coerce(propertyValue, type, array), false));
            }
        }

        /// <summary>The CIM-XML INSTANCE text (the same for both DTD formats).</summary>
        public string GetText(TextFormat format)
        {
            // The format argument is not used in this stub, unlike System.Management, where
            // WmiDtd20 adds WMI's own extensions to the CIM-XML text that CimDtd20 gives.
            Ensure();
            return CimXml.Write(this);
        }

        /// <summary>__PATH, or an empty string for an object outside any namespace.</summary>
        public override string ToString()
        {
            return FullPath ?? "";
        }
    }

    /// <summary>
    /// A WMI instance (or class). Built from a path it reads the repository when first used; a missing instance fails
    /// with ManagementException NotFound.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        string pending;

        internal ManagementObject()
        {
        }

        public ManagementObject(string path) : this(null, new ManagementPath(path), null)
        {
        }

        /// <summary>The path's host and namespace if it names them, else the scope's (else the local root\cimv2).</summary>
        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
        {
            ObjectPath p = ObjectPath.Parse(path == null ? null : path.Path);
            bool own = p.Server != null || p.Namespace != null;
            Server = p.Server ?? (own || scope == null ? "." : scope.Server);
            Namespace = p.Namespace ?? (scope == null ? @"root\cimv2" : scope.Ns);
            ClassName = p.ClassName;
            IsClass = p.IsClass;
            if (!IsClass)
                pending = p.Rel();
        }

        internal override void Ensure()
        {
            if (pending == null)
                return;
            lock (Repository.Sync)
            {
                if (pending == null)
                    return;
                Ns ns = Resolve();
                System.Xml.Linq.XElement e = ns.Find(ObjectPath.Parse(pending));
                if (e == null)
                    throw new ManagementException(ManagementStatus.NotFound);
                ns.Fill(this, e);
                pending = null;
            }
        }

        internal Ns Resolve()
        {
            return Repository.Current.Namespace(Server, Namespace);
        }

        internal override string FullPath
        {
            get { return pending == null ? base.FullPath : @"\\" + Server + @"\" + Namespace + ":" + pending; }
        }

        string Rel
        {
            get { return pending ?? RelPath; }
        }

        /// <summary>Setting it binds the object to that host and namespace; it is read again from there.</summary>
        public ManagementScope Scope
        {
            set
            {
                if (!IsClass)
                    pending = Rel;
                Server = value.Server;
                Namespace = value.Ns;
            }
        }

        public ManagementPath Path
        {
            get { return new ManagementPath(ToString()); }
        }

        /// <summary>Reads the instance again from the repository.</summary>
        public void Get()
        {
            if (IsClass)
                return;
            pending = Rel;
            Ensure();
        }

        /// <summary>Writes the instance to the repository (see <see cref="Ns.Put"/>).</summary>
        public ManagementPath Put()
        {
            Ensure();
            lock (Repository.Sync)
            {
                Ns ns = Resolve();
                Server = ns.Server;
                Namespace = ns.Name;
                ns.Put(this);
            }
            return Path;
        }

        /// <summary>Removes the instance from the repository.</summary>
        public void Delete()
        {
            lock (Repository.Sync)
                Resolve().Remove(Rel);
        }

        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            return GetRelated(relatedClass, null, null, null, null, null, false, null);
        }

        public ManagementObjectCollection GetRelated(string relatedClass, string relationshipClass, string relationshipQualifier, string relatedQualifier,
            string relatedRole, string thisRole, bool classDefinitionsOnly, EnumerationOptions options)
        {
            // In this stub, only the relationship class, the related class and the two roles reach
            // the lookup, and the qualifiers, classDefinitionsOnly and options are ignored, unlike
            // System.Management, which puts all of them into its ASSOCIATORS OF query.
            lock (Repository.Sync)
                return new ManagementObjectCollection(Wql.Related(Resolve(), Rel, relationshipClass, relatedClass, thisRole, relatedRole, false));
        }

        public ManagementObjectCollection GetRelationships(string relationshipClass)
        {
            lock (Repository.Sync)
                return new ManagementObjectCollection(Wql.Related(Resolve(), Rel, relationshipClass, null, null, null, true));
        }

        /// <summary>An empty in-parameter object; fails with NotFound when no handler serves the method.</summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (!Methods.Exists(ClassName, methodName))
                throw new ManagementException(ManagementStatus.NotFound);
            return new ManagementBaseObject { ClassName = "__PARAMETERS" };
        }

        /// <summary>Runs the method's handler on the class, or on the instance as the repository holds it now.</summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            lock (Repository.Sync)
            {
                Ns ns = Resolve();
                ManagementObject target = new ManagementObject { ClassName = ClassName, Server = ns.Server, Namespace = ns.Name, IsClass = IsClass, pending = IsClass ? null : Rel };
                target.Ensure();
                return Methods.Invoke(target, methodName, inParameters);
            }
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options)
        {
        }

        /// <summary>A new instance of the class, written to the repository by Put.</summary>
        public ManagementObject CreateInstance()
        {
            // The new instance holds no properties in this stub, unlike System.Management, where
            // it starts with every property of the class definition.
            return new ManagementObject { ClassName = ClassName, Server = Server, Namespace = Namespace };
        }
    }
}
