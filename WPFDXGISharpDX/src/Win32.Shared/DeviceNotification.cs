/*
 * Asks Windows to send a window WM_DEVICECHANGE messages when device interfaces arrive or are
 * removed. The one public method fills a native filter struct, sizes it with Marshal.SizeOf and
 * passes it with flags to the user32 call.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32.Shared {
    /// <summary>
    /// Registers a window for WM_DEVICECHANGE arrival and removal messages of device interfaces.
    /// </summary>
    public static class DeviceNotification {
        private const int DbtDevtypDeviceinterface = 5;
        private const int DeviceNotifyWindowHandle = 0;
        private const int DeviceNotifyAllInterfaceClasses = 4;
        /// <summary>
        /// This class GUID goes into the filter, so it limits notifications to monitors unless the
        /// all-classes flag is set.
        /// </summary>
        private static readonly Guid GuidDevinterfaceMonitor = new Guid("E6F07B5F-EE97-4A90-B076-33F57BF4EAA7");

        /// <summary>
        /// Sequential layout keeps the field order the native call reads, and Name stands at the
        /// start of the name data.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DevBroadcastDeviceinterface {
            internal int Size;
            internal int DeviceType;
            internal int Reserved;
            internal Guid ClassGuid;
            internal short Name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, ref DevBroadcastDeviceinterface notificationFilter, int flags);

        /// <summary>
        /// Registers windowHandle for all device interface classes, or for monitors only.
        /// </summary>
        public static void RegisterDeviceNotification(IntPtr windowHandle, bool monitorsOnly) {
            var filter = new DevBroadcastDeviceinterface {
                DeviceType = DbtDevtypDeviceinterface,
                ClassGuid = GuidDevinterfaceMonitor
            };
            // Size tells the native call how many bytes of filter to read, and Marshal.SizeOf
            // gives the unmanaged size including padding.
            filter.Size = Marshal.SizeOf(filter);
            // When monitorsOnly is true the flags are 0, a window recipient filtered by the
            // monitor GUID; when it is false they are 0 | 4 = 4, so every interface class is
            // reported.
            RegisterDeviceNotification(windowHandle, ref filter,
                DeviceNotifyWindowHandle | (monitorsOnly ? 0 : DeviceNotifyAllInterfaceClasses));
        }
    }
}
