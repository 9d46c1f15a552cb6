/*
 * Reports whether this process runs as 64-bit, judged by IntPtr's size.
 */
using System;

namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation
{
    public static class Utilities
    {
        public static bool IsProcess64Bit()
        {
            return IntPtr.Size == 8;
        }
    }
}
