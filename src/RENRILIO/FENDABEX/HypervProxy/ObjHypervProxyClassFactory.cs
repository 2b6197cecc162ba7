/*
 * A COM class factory that hands out new ObjHypervProxy objects as IObjHypervProxy pointers,
 * refusing aggregation and any interface other than the class ID or IUnknown.
 */
using System;
using System.Runtime.InteropServices;
using WinClusterSvc;

namespace RENRILIO.FENDABEX.HypervProxy
{
	internal class ObjHypervProxyClassFactory : IClassFactory
	{
		public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
		{
			// Set to zero first, so the out pointer is assigned before either refusal throws.
			ppvObject = IntPtr.Zero;
			if (pUnkOuter != IntPtr.Zero)
			{
				Marshal.ThrowExceptionForHR(WinClusterCom.CLASS_E_NOAGGREGATION);
			}

			// As for ObjHypervBrowse, the class ID or IUnknown is accepted and IObjHypervProxy is returned.
			if (riid == new Guid(ObjHypervProxy.ClassId) || riid == new Guid(WinClusterCom.IidIUnknown))
			{
				ppvObject = Marshal.GetComInterfaceForObject(new ObjHypervProxy(), typeof(IObjHypervProxy));
			}
			else
			{
				Marshal.ThrowExceptionForHR(WinClusterCom.E_NOINTERFACE);
			}
			return WinClusterCom.S_OK;
		}

		public int LockServer(bool fLock)
		{
			// No lock count is kept; locking and unlocking both just report success.
			return WinClusterCom.S_OK;
		}
	}
}
