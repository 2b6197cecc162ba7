// Stand-in for Windows Management Instrumentation: the providers' methods. ManagementObject.InvokeMethod hands each
// call to the handler registered for (class, method), matched case-insensitively.
//
// A handler is a static method of the partial class Methods, in a file per provider (Methods.<Provider>.cs):
//     [WmiMethod("Win32_Service", "Delete")]
//     static uint Win32ServiceDelete(MethodCall call) { call.Delete(call.Target); return 0; }
// It returns ReturnValue (uint32), reads in-parameters with call["Name"] (null when not set; values come as the caller
// set them, so convert with Convert.ToXxx), sets out-parameters with call.Out["Name"] = value, and changes the
// repository with ManagementObject.Put() and the MethodCall helpers below. A job-returning method ends with
// "return call.Job(affected objects);".
using System.Collections.Generic;
using System.Reflection;

namespace System.Management
{
    /// <summary>Registers a static <c>uint Handler(MethodCall)</c> of <see cref="Methods"/> as the WMI method of a class.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class WmiMethodAttribute : Attribute
    {
        internal readonly string Key;

        internal WmiMethodAttribute(string className, string methodName)
        {
            Key = className + "." + methodName;
        }
    }

    /// <summary>One method call as its handler sees it, with helpers on the target's namespace.</summary>
    internal sealed class MethodCall
    {
        /// <summary>The instance as the repository holds it now, or the class for a static method.</summary>
        internal readonly ManagementObject Target;
        internal readonly string Method;
        internal readonly ManagementBaseObject In;
        internal readonly ManagementBaseObject Out = new ManagementBaseObject { ClassName = "__PARAMETERS" };

        internal MethodCall(ManagementObject target, string method, ManagementBaseObject inParams)
        {
            Target = target;
            Method = method;
            In = inParams;
        }

        /// <summary>The in-parameter as the caller set it, or null.</summary>
        internal object this[string name]
        {
            get
            {
                PropertyData p = In.Find(name);
                return p == null ? null : p.Value;
            }
        }

        /// <summary>The target's host and namespace.</summary>
        internal ManagementScope Scope
        {
            get { return new ManagementScope(@"\\" + Target.Server + @"\" + Target.Namespace); }
        }

        internal ManagementObjectCollection Query(string wql)
        {
            return new ManagementObjectSearcher(Scope, new ObjectQuery(wql)).Get();
        }

        /// <summary>
        /// The instance that a reference in-parameter names: a path string, a ManagementPath or a ManagementBaseObject.
        /// A relative path is taken in the target's namespace; a missing instance fails with NotFound.
        /// </summary>
        internal ManagementObject Object(object reference)
        {
            ManagementObject o = new ManagementObject(Scope, new ManagementPath(reference.ToString()), null);
            o.Ensure();
            return o;
        }

        /// <summary>The instance that CIM-XML text describes (an embedded-instance parameter), placed in the target's namespace: Put() writes it there.</summary>
        internal ManagementObject Parse(string cimXml)
        {
            ManagementObject o = CimXml.Parse(cimXml);
            o.Server = Target.Server;
            o.Namespace = Target.Namespace;
            return o;
        }

        /// <summary>A new instance in the target's namespace with the named key properties (strings, null until set); Put() writes it.</summary>
        internal ManagementObject New(string className, params string[] keys)
        {
            ManagementObject o = new ManagementClass(Scope, new ManagementPath(className), null).CreateInstance();
            foreach (string k in keys)
                o.Props.Add(new PropertyData(k, CimType.String, false, null, true));
            return o;
        }

        /// <summary>Removes the instance from the repository.</summary>
        internal void Delete(ManagementObject o)
        {
            o.Ensure();
            o.Resolve().Remove(o.RelPath);
        }

        /// <summary>
        /// Ends the call as a job: writes a finished Msvm_ConcreteJob (JobState 7, ErrorCode 0, no ErrorDescription, ElementName the method)
        /// and one Msvm_AffectedJobElement (AffectedElement, AffectingElement) per affected object, sets the out-parameter
        /// Job to the job's path and returns 4096 (job started), the handler's ReturnValue.
        /// </summary>
        internal uint Job(params ManagementBaseObject[] affected)
        {
            ManagementObject job = New("Msvm_ConcreteJob", "InstanceID");
            job["InstanceID"] = Methods.NewId();
            job["ElementName"] = Method;
            job["JobState"] = (ushort)7;
            job["ErrorCode"] = (ushort)0;
            job["ErrorDescription"] = null;
            job["PercentComplete"] = (ushort)100;
            job.Put();
            foreach (ManagementBaseObject a in affected)
            {
                ManagementObject link = New("Msvm_AffectedJobElement");
                link.Props.Add(new PropertyData("AffectedElement", CimType.Reference, false, a.ToString(), true));
                link.Props.Add(new PropertyData("AffectingElement", CimType.Reference, false, job.ToString(), true));
                link.Put();
            }
            Out["Job"] = job.ToString();
            return 4096;
        }
    }

    /// <summary>The table of method handlers, gathered from the <see cref="WmiMethodAttribute"/> marks of this partial class.</summary>
    internal static partial class Methods
    {
        static Dictionary<string, Func<MethodCall, uint>> handlers;

        static Func<MethodCall, uint> Handler(string className, string methodName)
        {
            lock (Repository.Sync)
            {
                if (handlers == null)
                {
                    Dictionary<string, Func<MethodCall, uint>> table = new Dictionary<string, Func<MethodCall, uint>>(StringComparer.OrdinalIgnoreCase);
                    foreach (MethodInfo m in typeof(Methods).GetMethods(BindingFlags.Static | BindingFlags.NonPublic))
                        foreach (WmiMethodAttribute a in m.GetCustomAttributes(typeof(WmiMethodAttribute), false))
                            table[a.Key] = (Func<MethodCall, uint>)Delegate.CreateDelegate(typeof(Func<MethodCall, uint>), m);
                    handlers = table;
                }
            }
            Func<MethodCall, uint> h;
            handlers.TryGetValue(className + "." + methodName, out h);
            return h;
        }

        internal static bool Exists(string className, string methodName)
        {
            return Handler(className, methodName) != null;
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string methodName, ManagementBaseObject inParams)
        {
            Func<MethodCall, uint> h = Handler(target.ClassName, methodName);
            if (h == null)
                throw new ManagementException(ManagementStatus.InvalidMethod);
            MethodCall call = new MethodCall(target, methodName, inParams ?? new ManagementBaseObject { ClassName = "__PARAMETERS" });
            call.Out["ReturnValue"] = h(call);
            return call.Out;
        }

        /// <summary>A property's value, or null when the object lacks the property.</summary>
        internal static object Value(ManagementBaseObject o, string name)
        {
            PropertyData p = o.Find(name);
            return p == null ? null : p.Value;
        }

        internal static string NewId()
        {
            return Guid.NewGuid().ToString().ToUpperInvariant();
        }
    }
}
