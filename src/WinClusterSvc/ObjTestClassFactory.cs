using System;
using System.Runtime.InteropServices;

namespace WinClusterSvc
{
	internal class ObjTestClassFactory : IClassFactory
	{
		public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
		{
			ppvObject = IntPtr.Zero;
			// Aggregation is not supported.
			if (pUnkOuter != IntPtr.Zero)
			{
				Marshal.ThrowExceptionForHR(WinClusterCom.CLASS_E_NOAGGREGATION);
			}

			// ObjTest has no interface of its own, so its IUnknown is returned for the class ID or IUnknown.
			if (riid == new Guid(ObjTest.ClassId) || riid == new Guid(WinClusterCom.IidIUnknown))
			{
				ppvObject = Marshal.GetIUnknownForObject(new ObjTest());
			}
			else
			{
				Marshal.ThrowExceptionForHR(WinClusterCom.E_NOINTERFACE);
			}
			return WinClusterCom.S_OK;
		}

		/// <summary>
		/// Locking is not tracked and always succeeds.
		/// </summary>
		public int LockServer(bool fLock)
		{
			return WinClusterCom.S_OK;
		}
	}
}
