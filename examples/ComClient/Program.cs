using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ComClient
{
    /// <summary>
    /// The COM client's part: starts the service in this process as the service host does, creates
    /// the object of a CLSID through the COM runtime and calls one of its interface methods.
    /// Usage: ComClient CLSID [Method [argument | @file]...]   (the method's inputs in order; @file reads one from a file)
    /// </summary>
    public static class Program
    {
        private const int CLSCTX_LOCAL_SERVER = 4;
        private static readonly Guid IidIClassFactory = new Guid("00000001-0000-0000-C000-000000000046");
        private static readonly Guid IidIUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        [DllImport("ole32.dll")]
        private static extern int CoGetClassObject(ref Guid rclsid, int dwClsContext, IntPtr pServerInfo, ref Guid riid, out IntPtr ppv);

        /// <summary>IClassFactory::CreateInstance, the fourth entry of the class object's vtable.</summary>
        private delegate int CreateInstanceFn(IntPtr self, IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject);

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ComClient CLSID [Method [argument | @file]...]");
                return 2;
            }
            ServiceBase service = StartService();
            try
            {
                object obj = CreateObject(new Guid(args[0]));
                Console.WriteLine("created: {0}", obj.GetType().FullName);
                if (args.Length > 1)
                    CallMethod(obj, args[1], args.Skip(2).ToArray());
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("error 0x{0:X8}: {1}", e.HResult, e.Message);
                return 1;
            }
            finally
            {
                StopService(service);
            }
        }

        /// <summary>
        /// Calls the object's interface method with the inputs in order, then prints the return value and each out-parameter.
        /// </summary>
        private static void CallMethod(object obj, string name, string[] inputs)
        {
            MethodInfo method = obj.GetType().GetInterfaces().Select(i => i.GetMethod(name)).FirstOrDefault(m => m != null);
            if (method == null)
                throw new MissingMethodException(obj.GetType().Name, name);
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            int next = 0;
            foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                values[p.Position] = Parse(inputs[next++], p.ParameterType);
            Console.WriteLine("return: {0}", method.Invoke(obj, values));
            foreach (ParameterInfo p in parameters.Where(p => p.IsOut))
                Console.WriteLine("{0}: {1}", p.Name, values[p.Position]);
        }

        /// <summary>Creates the service and calls its OnStart, as mono-service does.</summary>
        public static ServiceBase StartService()
        {
            ServiceBase service = new WinClusterSvc.WinClusterSvc();
            Call(service, "OnStart", (object)new string[0]);
            return service;
        }

        /// <summary>Calls the service's OnStop, as mono-service does.</summary>
        public static void StopService(ServiceBase service)
        {
            Call(service, "OnStop");
        }

        /// <summary>
        /// Asks ole32 for the class object of the CLSID and has it create the object (COMException with the HRESULT on failure).
        /// </summary>
        public static object CreateObject(Guid clsid)
        {
            Guid iid = IidIClassFactory;
            IntPtr factory, unknown;
            Marshal.ThrowExceptionForHR(CoGetClassObject(ref clsid, CLSCTX_LOCAL_SERVER, IntPtr.Zero, ref iid, out factory));
            try
            {
                CreateInstanceFn create = Marshal.GetDelegateForFunctionPointer<CreateInstanceFn>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(factory), 3 * IntPtr.Size));
                iid = IidIUnknown;
                Marshal.ThrowExceptionForHR(create(factory, IntPtr.Zero, ref iid, out unknown));
            }
            finally
            {
                Marshal.Release(factory);
            }
            object obj = Marshal.GetObjectForIUnknown(unknown);
            Marshal.Release(unknown);
            return obj;
        }

        private static void Call(ServiceBase service, string name, params object[] args)
        {
            try
            {
                service.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }

        private static object Parse(string text, Type type)
        {
            if (text.StartsWith("@"))
                text = File.ReadAllText(text.Substring(1));
            return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type);
        }
    }
}
