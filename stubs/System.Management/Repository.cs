// Stand-in for Windows Management Instrumentation: the WMI repository of the hosts that the stand-in serves.
//
// The repository is the XML file named by the environment variable WMI_STANDIN_REPOSITORY. It is read once per
// process and path (a new value of the variable loads the new file) and written back after every change.
//
//   <repository>
//     <host name="NODE1" local="true" alias="CLUSTER1 FS1">   a machine. local="true" marks the one that ".",
//                                                             "localhost", an empty server and its name reach;
//                                                             alias: other names (space separated) reaching it
//       <namespace name="root\cimv2">                          a WMI namespace (names match case-insensitively)
//         <instance class="Win32_Share">                       an instance of a class
//           <property name="Name" type="string" key="true" value="\\FS1\Data"/>    key="true": a key property
//           <property name="Type" type="uint32" value="0"/>
//           <property name="Description" type="string"/>                          no value attribute: null
//           <property name="HostResource" type="string[]"><value>\srv\a.vhdx</value></property>   an array
//           <property name="Ids" type="uint16[]" null="true"/>                   a null array (no <value>: empty)
//           <property name="PrivateProperties" type="object">                    an embedded instance
//             <instance class="MSCluster_Property"><property name="VmID" type="string" value="..."/></instance>
//           </property>
//           <property name="GroupComponent" type="reference" value="MSCluster_Node.Name=&quot;NODE1&quot;"/>
//         </instance>
//       </namespace>
//     </host>
//     <host name="NODE2">
//       <namespace name="root\MSCluster" sameAs="NODE1"/>      the same data as NODE1's namespace of that name
//     </host>
//   </repository>
//
// Types: string, boolean, uint8, sint8, uint16, sint16, uint32, sint32, uint64, sint64, real32, real64, char16,
// datetime (DMTF text such as 20240131120000.000000+000), reference (an object path; a relative path names an
// instance of the same namespace and is read as \\HOST\namespace:path), object (an embedded instance, also for
// object[]: one <instance> child per element). "[]" after a type makes an array. Values are read as the CLR types
// that System.Management gives (string, bool, byte, sbyte, ushort, short, uint, int, ulong, long, float, double,
// char, string, string, ManagementBaseObject) and are written in the invariant culture. An association is an
// ordinary instance whose reference properties name its two ends.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>The loaded repository file: its hosts and their namespaces.</summary>
    internal sealed class Repository
    {
        /// <summary>Held by every operation that reads or changes the repository.</summary>
        internal static readonly object Sync = new object();
        static Repository current;
        readonly string file;
        readonly XDocument doc;

        Repository(string file)
        {
            this.file = file;
            doc = XDocument.Load(file);
        }

        /// <summary>The repository named by WMI_STANDIN_REPOSITORY, loaded when first used or when the name changes.</summary>
        internal static Repository Current
        {
            get
            {
                string f = Environment.GetEnvironmentVariable("WMI_STANDIN_REPOSITORY");
                if (string.IsNullOrEmpty(f))
                    throw new InvalidOperationException("WMI_STANDIN_REPOSITORY names no WMI repository file");
                if (current == null || current.file != f)
                    current = new Repository(f);
                return current;
            }
        }

        internal void Save()
        {
            doc.Save(file);
        }

        XElement Host(string server)
        {
            IEnumerable<XElement> hosts = doc.Root.Elements("host");
            if (server == "" || server == "." || Cim.Same(server, "localhost"))
                return hosts.FirstOrDefault(h => (string)h.Attribute("local") == "true");
            return hosts.FirstOrDefault(h => Cim.Same((string)h.Attribute("name"), server)
                || ((string)h.Attribute("alias") ?? "").Split(' ').Any(a => Cim.Same(a, server)));
        }

        static XElement NamespaceOf(XElement host, string name)
        {
            return host == null ? null : host.Elements("namespace").FirstOrDefault(n => Cim.Same(Norm((string)n.Attribute("name")), Norm(name)));
        }

        static string Norm(string ns)
        {
            return (ns ?? "").Replace('/', '\\').Trim('\\');
        }

        /// <summary>
        /// The namespace <paramref name="name"/> of the host that <paramref name="server"/> reaches. An unknown host fails
        /// as an unreachable RPC server (COMException), an unknown namespace as WMI's "Invalid namespace".
        /// </summary>
        internal Ns Namespace(string server, string name)
        {
            XElement host = Host(server ?? "");
            if (host == null)
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            XElement ns = NamespaceOf(host, name);
            XElement data = ns == null || ns.Attribute("sameAs") == null ? ns : NamespaceOf(Host((string)ns.Attribute("sameAs")), name);
            if (data == null)
                throw new ManagementException(ManagementStatus.InvalidNamespace);
            return new Ns(this, (string)host.Attribute("name"), (string)ns.Attribute("name"), data);
        }
    }

    /// <summary>One namespace of one host: reads, finds, writes and removes its instances.</summary>
    internal sealed class Ns
    {
        readonly Repository repo;
        readonly XElement el;
        /// <summary>The host's own name and the namespace's name, as the repository writes them.</summary>
        internal readonly string Server, Name;

        internal Ns(Repository repo, string server, string name, XElement el)
        {
            this.repo = repo;
            Server = server;
            Name = name;
            this.el = el;
        }

        internal IEnumerable<XElement> All
        {
            get { return el.Elements("instance"); }
        }

        string Prefix
        {
            get { return @"\\" + Server + @"\" + Name + ":"; }
        }

        internal static string ClassOf(XElement e)
        {
            return (string)e.Attribute("class");
        }

        internal static string NameOf(XElement e)
        {
            return (string)e.Attribute("name");
        }

        internal static bool IsReference(XElement property)
        {
            return Cim.Same((string)property.Attribute("type"), "reference") && property.Attribute("value") != null;
        }

        /// <summary>A property marked key="true"; in an instance with no marked key (an association), each reference.</summary>
        internal static bool IsKey(XElement property)
        {
            return (string)property.Attribute("key") == "true"
                || IsReference(property) && !property.Parent.Elements("property").Any(k => (string)k.Attribute("key") == "true");
        }

        /// <summary>Whether the instance is the one that the object path names (class and key values).</summary>
        internal static bool Matches(XElement inst, ObjectPath p)
        {
            if (!Cim.Same(ClassOf(inst), p.ClassName))
                return false;
            List<XElement> keys = inst.Elements("property").Where(IsKey).ToList();
            if (keys.Count != p.Keys.Count)
                return false;
            foreach (XElement k in keys)
            {
                string pv = p.Keys.Where(kv => Cim.Same(kv.Key, NameOf(k))).Select(kv => kv.Value).FirstOrDefault();
                string iv = (string)k.Attribute("value");
                if (pv == null || iv == null)
                    return false;
                if (IsReference(k) ? !Cim.Same(ObjectPath.Parse(iv).Rel(), ObjectPath.Parse(pv).Rel()) : !Cim.Same(iv, pv))
                    return false;
            }
            return true;
        }

        internal XElement Find(ObjectPath p)
        {
            return All.FirstOrDefault(i => Matches(i, p));
        }

        /// <summary>The instance as a ManagementObject of this host and namespace.</summary>
        internal ManagementObject Read(XElement inst)
        {
            ManagementObject o = new ManagementObject();
            Fill(o, inst);
            return o;
        }

        internal void Fill(ManagementBaseObject o, XElement inst)
        {
            o.ClassName = ClassOf(inst);
            o.Server = Server;
            o.Namespace = Name;
            o.Props.Clear();
            foreach (XElement p in inst.Elements("property"))
                o.Props.Add(ReadProperty(p));
        }

        ManagementBaseObject ReadEmbedded(XElement inst)
        {
            ManagementBaseObject o = new ManagementBaseObject { ClassName = ClassOf(inst) };
            foreach (XElement p in inst.Elements("property"))
                o.Props.Add(ReadProperty(p));
            return o;
        }

        PropertyData ReadProperty(XElement p)
        {
            string t = (string)p.Attribute("type");
            bool array = t.EndsWith("[]");
            CimType type = Cim.TypeOf(array ? t.Substring(0, t.Length - 2) : t);
            Func<string, object> value = s => type == CimType.Reference && !s.StartsWith(@"\\") && ObjectPath.Parse(s).Namespace == null ? Prefix + s : Cim.Parse(s, type);
            object v;
            if (array)
                v = (string)p.Attribute("null") == "true" ? null : Cim.ToArray(type, type == CimType.Object
                    ? p.Elements("instance").Select(i => (object)ReadEmbedded(i)) : p.Elements("value").Select(x => value(x.Value)));
            else if (type == CimType.Object)
                v = p.Element("instance") == null ? null : ReadEmbedded(p.Element("instance"));
            else
                v = p.Attribute("value") == null ? null : value((string)p.Attribute("value"));
            return new PropertyData(NameOf(p), type, array, v, IsKey(p));
        }

        XElement Write(ManagementBaseObject o)
        {
            return new XElement("instance", new XAttribute("class", o.ClassName), o.Props.Select(WriteProperty));
        }

        XElement WriteProperty(PropertyData p)
        {
            XElement e = new XElement("property", new XAttribute("name", p.Name), new XAttribute("type", Cim.NameOf(p.Type) + (p.IsArray ? "[]" : "")));
            if (p.IsKey)
                e.Add(new XAttribute("key", "true"));
            Func<object, string> text = v => p.Type == CimType.Reference && ((string)v).StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                ? ((string)v).Substring(Prefix.Length) : Cim.Format(v);
            if (p.Value == null && p.IsArray)
                e.Add(new XAttribute("null", "true"));
            else if (p.IsArray)
                e.Add(((Array)p.Value).Cast<object>().Select(v => p.Type == CimType.Object ? Write((ManagementBaseObject)v) : new XElement("value", text(v))));
            else if (p.Value != null)
                e.Add(p.Type == CimType.Object ? (object)Write((ManagementBaseObject)p.Value) : new XAttribute("value", text(p.Value)));
            return e;
        }

        /// <summary>
        /// Writes the object: into the instance with its key values (the properties that it holds replace theirs, the
        /// others stay), or as a new instance.
        /// </summary>
        internal void Put(ManagementBaseObject o)
        {
            // A new object without keys takes them from an instance of its class that the namespace holds.
            XElement like = o.Props.Any(p => p.IsKey) ? null : All.FirstOrDefault(i => Cim.Same(ClassOf(i), o.ClassName));
            if (like != null)
                foreach (PropertyData p in o.Props)
                    p.IsKey = like.Elements("property").Any(k => IsKey(k) && Cim.Same(NameOf(k), p.Name));
            XElement fresh = Write(o);
            XElement old = Find(ObjectPath.Parse(o.RelPath));
            if (old == null)
                el.Add(fresh);
            else
                foreach (XElement np in fresh.Elements("property"))
                {
                    XElement op = old.Elements("property").FirstOrDefault(q => Cim.Same(NameOf(q), NameOf(np)));
                    if (op == null)
                        old.Add(np);
                    else
                        op.ReplaceWith(np);
                }
            repo.Save();
        }

        internal void Remove(string relPath)
        {
            XElement old = Find(ObjectPath.Parse(relPath));
            if (old == null)
                throw new ManagementException(ManagementStatus.NotFound);
            old.Remove();
            repo.Save();
        }
    }

    /// <summary>CIM types: their names in the repository and CIM-XML, their CLR types, and value conversions.</summary>
    internal static class Cim
    {
        static readonly string[] Names = { "string", "boolean", "uint8", "sint8", "uint16", "sint16", "uint32", "sint32", "uint64", "sint64", "real32", "real64", "char16", "datetime", "reference", "object" };
        static readonly CimType[] Types = { CimType.String, CimType.Boolean, CimType.UInt8, CimType.SInt8, CimType.UInt16, CimType.SInt16, CimType.UInt32, CimType.SInt32,
            CimType.UInt64, CimType.SInt64, CimType.Real32, CimType.Real64, CimType.Char16, CimType.DateTime, CimType.Reference, CimType.Object };
        static readonly Type[] Clrs = { typeof(string), typeof(bool), typeof(byte), typeof(sbyte), typeof(ushort), typeof(short), typeof(uint), typeof(int),
            typeof(ulong), typeof(long), typeof(float), typeof(double), typeof(char), typeof(string), typeof(string), typeof(ManagementBaseObject) };

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static CimType TypeOf(string name)
        {
            int i = Array.FindIndex(Names, n => Same(n, name));
            if (i < 0)
                throw new FormatException("Unknown CIM type '" + name + "'");
            return Types[i];
        }

        internal static string NameOf(CimType type)
        {
            return Names[Array.IndexOf(Types, type)];
        }

        static Type ClrOf(CimType type)
        {
            return Clrs[Array.IndexOf(Types, type)];
        }

        static bool IsText(CimType t)
        {
            return t == CimType.String || t == CimType.DateTime || t == CimType.Reference;
        }

        /// <summary>The value of a text in the type's CLR type.</summary>
        internal static object Parse(string text, CimType type)
        {
            return IsText(type) ? text : Convert.ChangeType(text, ClrOf(type), CultureInfo.InvariantCulture);
        }

        internal static string Format(object v)
        {
            if (v is bool)
                return (bool)v ? "true" : "false";
            IFormattable f = v as IFormattable;
            return f != null ? f.ToString(v is double || v is float ? "R" : null, CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal static Array ToArray(CimType type, IEnumerable<object> values)
        {
            List<object> list = values.ToList();
            Array a = Array.CreateInstance(ClrOf(type), list.Count);
            for (int i = 0; i < list.Count; i++)
                a.SetValue(list[i], i);
            return a;
        }

        /// <summary>The value converted to the type's CLR type (a path or object given for a text property gives its path).</summary>
        internal static object Coerce(object v, CimType type, bool array)
        {
            if (v == null || type == CimType.Object && !array)
                return v;
            if (array)
            {
                Array src = v as Array ?? new[] { v };
                return ToArray(type, src.Cast<object>().Select(e => Coerce(e, type, false)));
            }
            if (IsText(type))
                return v as string ?? (v is ManagementPath || v is ManagementBaseObject ? v.ToString() : Convert.ToString(v, CultureInfo.InvariantCulture));
            return Convert.ChangeType(v, ClrOf(type), CultureInfo.InvariantCulture);
        }

        /// <summary>The CIM type of a value set on a property that the object lacks.</summary>
        internal static CimType Infer(object v, out bool array)
        {
            array = v is Array;
            Type t = v == null ? typeof(string) : array ? v.GetType().GetElementType() : v.GetType();
            if (t.IsEnum)
                t = Enum.GetUnderlyingType(t);
            if (typeof(ManagementBaseObject).IsAssignableFrom(t))
                return CimType.Object;
            if (t == typeof(ManagementPath))
                return CimType.Reference;
            int i = Array.IndexOf(Clrs, t);
            return i < 0 ? CimType.String : Types[i];
        }

        /// <summary>__RELPATH of an instance: Class.Key1="v",Key2=5 with keys in name order, or Class=@ without keys.</summary>
        internal static string RelPath(string className, IEnumerable<PropertyData> props)
        {
            List<PropertyData> keys = props.Where(p => p.IsKey).OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (keys.Count == 0)
                return className + "=@";
            return className + "." + string.Join(",", keys.Select(k => k.Name + "=" + (k.Value is bool ? ((bool)k.Value ? "TRUE" : "FALSE")
                : IsText(k.Type) || k.Type == CimType.Char16 ? ObjectPath.Quote(Format(k.Value)) : Format(k.Value))));
        }
    }
}
