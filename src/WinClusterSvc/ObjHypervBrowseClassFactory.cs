/*
 * Creates ObjHypervBrowse instances on COM request and hands back the IObjHypervBrowse pointer.
 * Aggregation and unknown interface IDs are refused with COM error codes.
 */
using System;
using System.Runtime.InteropServices;

namespace WinClusterSvc
{
	internal class ObjHypervBrowseClassFactory : IClassFactory
	{
		public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
		{
			ppvObject = IntPtr.Zero;
			if (pUnkOuter != IntPtr.Zero)
			{
				Marshal.ThrowExceptionForHR(WinClusterCom.CLASS_E_NOAGGREGATION);
			}

			// Either accepted riid returns the same IObjHypervBrowse interface pointer.
			if (riid == new Guid(ObjHypervBrowse.ClassId) || riid == new Guid(WinClusterCom.IidIUnknown)) // Request for our own interface or IUnknown
			{
				ppvObject = Marshal.GetComInterfaceForObject(new ObjHypervBrowse(), typeof(IObjHypervBrowse));
				
			}
			else
			{
				Marshal.ThrowExceptionForHR(WinClusterCom.E_NOINTERFACE);
			}
			return WinClusterCom.S_OK;
		}

		public int LockServer(bool fLock)
		{
			return WinClusterCom.S_OK;
		}
	}

}
