/*
 * Wraps urlmon's zone manager: the constructor creates it, GetZoneActionPolicy reads a zone's raw
 * policy bytes for an action through it, and Dispose releases it.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace SSOnChecker
{
    /// <summary>
    /// The Internet zone manager of urlmon, released when disposed.
    /// </summary>
    public class InternetZoneManager : IDisposable
    {
        [DllImport("urlmon.dll")]
        private static extern int CoInternetCreateZoneManager(IntPtr serviceProvider,
            [MarshalAs(UnmanagedType.Interface)] out IInternetZoneManager zoneManager, uint reserved);

        private IInternetZoneManager manager;

        public InternetZoneManager()
        {
            // A failing HRESULT becomes an exception, so construction fails rather than leaving
            // the manager unset.
            Marshal.ThrowExceptionForHR(CoInternetCreateZoneManager(IntPtr.Zero, out manager, 0));
        }

        public byte[] GetZoneActionPolicy(SecurityZone zone, UrlAction action, UrlZoneReg zoneReg, int size)
        {
            // size is the byte count both requested and returned; for example, 4 gives a 4-byte
            // array. The native buffer is freed in finally, including when the call's HRESULT
            // throws.
            IntPtr buffer = Marshal.AllocCoTaskMem(size);
            try
            {
                Marshal.ThrowExceptionForHR(manager.GetZoneActionPolicy((uint)zone, (uint)action, buffer, (uint)size, (uint)zoneReg));
                byte[] policy = new byte[size];
                Marshal.Copy(buffer, policy, 0, size);
                return policy;
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
            }
        }

        public void Dispose()
        {
            // Setting the field to null makes a second Dispose do nothing.
            if (manager != null)
            {
                Marshal.ReleaseComObject(manager);
                manager = null;
            }
        }
    }
}
