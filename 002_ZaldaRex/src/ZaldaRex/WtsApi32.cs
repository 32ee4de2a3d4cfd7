/*
 * Declares the native calls for opening, querying and closing a remote desktop virtual channel by
 * name.
 */
using System;
using System.Runtime.InteropServices;

namespace ZaldaRex
{
    /// <summary>
    /// Kanał wirtualny RDP (wtsapi32).
    /// </summary>
    public static class WtsApi32
    {
        /// <summary>
        /// Member order gives ClientData 0 and FileHandle 1, matching the native class values.
        /// </summary>
        public enum VirtualClass
        {
            ClientData,
            FileHandle
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern IntPtr WTSVirtualChannelOpen(IntPtr server, int sessionId, [MarshalAs(UnmanagedType.LPStr)] string virtualName);

        /// <summary>
        /// The returned buffer belongs to the native side and must be released with WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSVirtualChannelQuery(IntPtr channelHandle, VirtualClass virtualClass, out IntPtr buffer, ref uint bytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSVirtualChannelClose(IntPtr channelHandle);
    }
}
