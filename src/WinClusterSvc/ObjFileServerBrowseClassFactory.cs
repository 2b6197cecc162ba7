/*
 * Creates ObjFileServerBrowse objects for COM clients: CreateInstance refuses an outer object
 * (aggregation), answers the class ID or IUnknown with a new object's IObjFileServerBrowse pointer
 * and raises E_NOINTERFACE for any other interface, while LockServer does nothing but return S_OK.
 */
using System;
using System.Runtime.InteropServices;

namespace WinClusterSvc
{
	internal class ObjFileServerBrowseClassFactory : IClassFactory
	{
		public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
		{
			ppvObject = IntPtr.Zero;
			if (pUnkOuter != IntPtr.Zero)
			{
				Marshal.ThrowExceptionForHR(WinClusterCom.CLASS_E_NOAGGREGATION);
			}

			// As for ObjHypervBrowse, the class ID or IUnknown is accepted and IObjFileServerBrowse is returned.
			if (riid == new Guid(ObjFileServerBrowse.ClassId) || riid == new Guid(WinClusterCom.IidIUnknown))
			{
				ppvObject = Marshal.GetComInterfaceForObject(new ObjFileServerBrowse(), typeof(IObjFileServerBrowse));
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
