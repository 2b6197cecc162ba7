// Stand-in for Windows PowerShell (System.Management.Automation): the object that commands return.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    /// <summary>An object in the pipeline: the base object and its properties.</summary>
    public class PSObject
    {
        private readonly PSMemberInfoCollection<PSPropertyInfo> properties = new PSMemberInfoCollection<PSPropertyInfo>();

        /// <summary>Wraps an object; a WMI object shows its WMI properties as it gives them.</summary>
        public PSObject(object obj)
        {
            BaseObject = obj;
            ManagementBaseObject wmi = obj as ManagementBaseObject;
            if (wmi != null)
            {
                foreach (PropertyData p in wmi.Properties)
                {
                    properties.Add(new PSNoteProperty(p.Name, p.Value));
                }
            }
        }

        /// <summary>A command's result object: its base object and the properties the command shows.</summary>
        internal PSObject(object obj, params object[] nameValuePairs)
        {
            BaseObject = obj;
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                properties.Add(new PSNoteProperty((string)nameValuePairs[i], nameValuePairs[i + 1]));
            }
        }

        public object BaseObject { get; private set; }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get { return properties; } }

        public override string ToString()
        {
            return BaseObject == null ? string.Empty : BaseObject.ToString();
        }

        internal object this[string name]
        {
            get { PSPropertyInfo p = properties[name]; return p == null ? null : p.Value; }
        }
    }

    public abstract class PSMemberInfo
    {
        public string Name { get; protected set; }
    }

    public abstract class PSPropertyInfo : PSMemberInfo
    {
        public abstract object Value { get; set; }
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        public PSNoteProperty(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public override object Value { get; set; }
    }

    /// <summary>Members by name (case-insensitive); a missing name gives null.</summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSMemberInfo
    {
        private readonly List<T> members = new List<T>();

        public T this[string name]
        {
            get { return members.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public void Add(T member)
        {
            members.Add(member);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return members.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
