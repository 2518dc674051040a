using System;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Services;

namespace DShowNET
{
    /// <summary>
    /// Summary description for WO.
    /// </summary>
    public class DsBugWO
    {
        /// <summary>
        /// Util function for CoCreateInstance
        /// </summary>
        /// <param name="clsid">CLSID code of the object you want to create</param>
        /// <param name="pUnkOuter">The outer unknwon.</param>
        /// <param name="dwClsContext">Context</param>
        /// <param name="iid">ID</param>
        /// <param name="ptrIf">out pointer to newly created object</param>
        /// <returns>the HRESULT of the call</returns>
        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(
          ref Guid clsid,
          IntPtr pUnkOuter,
          CLSCTX dwClsContext,
          ref Guid iid,
          out IntPtr ptrIf);

        /// <summary>
        /// Helper function to create a COM object instance in the correct context but without checking the HRESULT
        /// </summary>
        /// <param name="ClsID">Filter GUID to create</param>
        /// <param name="refiidID">IID Filter IUnknown</param>
        /// <returns></returns>
        public static object CreateDsInstance(ref Guid clsid, ref Guid riid)
        {
            IntPtr ptrIf;
            // The object is created in-process and without aggregation, since no outer unknown is
            // passed.
            int hr = CoCreateInstance(ref clsid, IntPtr.Zero, CLSCTX.Inproc,ref riid,
              out ptrIf);
            // Any failure HRESULT is turned into a managed exception.
            if (hr != 0 || ptrIf == IntPtr.Zero)
            {
                Marshal.ThrowExceptionForHR(hr);
            }
            // get a managed reference to the COM object
            Guid iid = new Guid("00000000-0000-0000-C000-000000000046");
            IntPtr pManaged;
            hr = Marshal.QueryInterface(ptrIf, ref iid,
              out pManaged);
            // The runtime wrapper holds its own reference, so the one returned by CoCreateInstance
            // is released next, and the returned wrapper keeps the object alive.
            object comObject = EnterpriseServicesHelper.WrapIUnknownWithComObject(ptrIf);
            // release unmanaged references to the COM object
            Marshal.Release(ptrIf);
            if (pManaged != IntPtr.Zero)
            {
                Marshal.Release(pManaged);
            }
            return comObject;
        }
    }
}
