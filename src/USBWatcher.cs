/*
 * Detects the EVTARIX Bluetooth® Adapter through WMI and lets a window receive Windows
 * device-change messages for USB devices. Each scan searches Win32_PnPEntity by name and cuts an
 * ID fragment out of each match's DeviceID. It then looks that fragment up among the
 * Win32_SerialPort instances to find the COM port, and records in the static deviceConnected flag
 * whether anything was found. isDeviceConnected and getDeviceInfo each run a fresh scan, while
 * isMyDeviceConnected only reports the last result. RegisterUsbDeviceNotification stores the
 * handle that UnregisterUsbDeviceNotification releases, so registration has to come first.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LanleTro
{
    /// <summary>
    /// Result of one scan. The four-argument constructor fills the WMI IDs, COM port and name and
    /// leaves DevicePath null; the one-argument constructor fills only DevicePath.
    /// </summary>
    class USBDeviceInfo
    {
        public string Description { get; private set; }
        public string DeviceID { get; private set; }
        public string PnpDeviceID { get; private set; }
        public string COMport { get; private set; }
        public string DevicePath { get; private set; }


        public USBDeviceInfo(string deviceID, string pnpDeviceID, string COMport, string description)
        {
            this.DeviceID = deviceID;
            this.PnpDeviceID = pnpDeviceID;
            this.Description = description;
            this.COMport = COMport;
        }

        public USBDeviceInfo(string DevicePath)
        {
            this.DevicePath = DevicePath;
        }
    }

    class USBWatcher
    {
        /// <summary>
        /// Result of the latest getHubDevice call, shared by every USBWatcher instance. It stays
        /// false until a scan has found the adapter.
        /// </summary>
        private static Boolean deviceConnected = false;

        // DBT events
        public const Int32 WmDevicechange = 0x0219;
        /// <summary>
        /// Message and event codes are public so that a window procedure can compare incoming
        /// device-change messages against them.
        /// </summary>
        public const Int32 DbtDevicearrival = 0x8000;
        public const Int32 DbtDeviceremovecomplete = 0x8004;
        /// <summary>
        /// Marks the filter as a device-interface filter, so the ClassGuid field selects which
        /// interfaces are reported.
        /// </summary>
        private const Int32 DbtDevtypDeviceinterface = 5;


        /// <summary>
        /// USB device interface class; the registration filter asks for notifications about devices
        /// that expose it.
        /// </summary>
        static readonly Guid GuidDevinterfaceUSBDevice = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        static IntPtr notificationHandle;
        /// <summary>
        /// Text matched against each PnP entity's Name; the WMI query uses the same text between %
        /// wildcards.
        /// </summary>
        private const string deviceName = "EVTARIX Bluetooth® Adapter";

        // log4net
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //DLL imports to register notifications
        [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
        [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification")]
        static extern bool UnregisterDeviceNotification(IntPtr handle);


        /// <summary>
        /// Managed copy of the Windows DEV_BROADCAST_DEVICEINTERFACE header. Sequential layout
        /// keeps the field order the API expects, and Name occupies the start of the
        /// variable-length name, which the filter leaves at 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct DevBroadcastDeviceinterface 
        {
            internal Int32 Size;
            internal Int32 DeviceType;
            internal Int32 Reserved;
            internal Guid ClassGuid;
            internal short Name;
        }

        public USBWatcher()
        {

        }

        /// <summary>
        /// Builds the filter in unmanaged memory and registers the window for notifications. Size
        /// must be set from Marshal.SizeOf before the copy, since Windows reads it to learn the
        /// structure size. Flags 0 sends the notifications to a window handle, and the returned
        /// handle overwrites any earlier one in notificationHandle.
        /// </summary>
        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            DevBroadcastDeviceinterface devBroadcastDeviceinterface = new DevBroadcastDeviceinterface { DeviceType = DbtDevtypDeviceinterface, Reserved = 0, ClassGuid = GuidDevinterfaceUSBDevice, Name = 0 };
            devBroadcastDeviceinterface.Size = Marshal.SizeOf(devBroadcastDeviceinterface);
            IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceinterface.Size);
            Marshal.StructureToPtr(devBroadcastDeviceinterface, devBroadcastDeviceInterfaceBuffer, true);

            notificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, 0);
            Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
        }

        /// <summary>
        /// Releases the handle stored by the most recent registration.
        /// </summary>
        public static void UnregisterUsbDeviceNotification()
        {
            UnregisterDeviceNotification(notificationHandle);
        }

        /// <summary>
        /// Runs one full WMI scan, returns every adapter found (possibly none) and updates
        /// deviceConnected from the result.
        /// </summary>
        private static List<USBDeviceInfo> getHubDevice()
        {

            ManagementObjectCollection collection;
            string COMPort = "";

            log.Debug("Obtaining system devices..");

            List<USBDeviceInfo> devices = new List<USBDeviceInfo>();

            // The searcher is disposed at the end of this block, but the collection it returned is
            // kept, then disposed after the loop or in the catch.
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_PnPEntity where Name like '%EVTARIX Bluetooth® Adapter%'"))
            {
                collection = searcher.Get();
            }

            try
            {
                foreach (var device in collection)
                {
                    log.Debug(device.GetPropertyValue("Name"));
                    string name = (string)device.GetPropertyValue("Name");
                    if (name != null)
                    {
                        if (name.Contains(deviceName))
                        {
                            log.Debug("EVTARIX Bluetooth® Adapter founded.");

                            // Takes the DeviceID text from index 4 up to &MI; for
                            // USB\VID_1234&PID_5678&MI_00\7&2A&0&0000 that gives
                            // VID_1234&PID_5678. A DeviceID without &MI gives a negative length,
                            // Substring throws, and the scan ends in the catch with only the
                            // devices added so far.
                            string vidPid = ((string)(device.GetPropertyValue("DeviceID") != null ? device.GetPropertyValue("DeviceID") : "")).Substring(4, ((string)(device.GetPropertyValue("DeviceID") != null ? device.GetPropertyValue("DeviceID") : "")).IndexOf("&MI") - 4);
                            COMPort = "";
                            ManagementClass ms = new ManagementClass("Win32_SerialPort");
                            ManagementObjectCollection moc = ms.GetInstances();
                            foreach (ManagementObject mo in moc)
                            {
                                // Any serial port whose PNPDeviceID contains that fragment
                                // matches, and if several do, the last one wins.
                                if (((string)mo["PNPDeviceID"] ?? "").Contains(vidPid))
                                {
                                    // Name is expected in the form Description (COMn). The text
                                    // after ( is kept and its last character dropped, so USB
                                    // Serial Device (COM3) yields COM3.
                                    COMPort = (string)mo["Name"];
                                    COMPort = COMPort.Substring(COMPort.IndexOf("(") + 1);
                                    COMPort = COMPort.Substring(0, COMPort.Length-1);
                                }
                            }
                            moc.Dispose();
                            ms.Dispose();

                            devices.Add(new USBDeviceInfo(
                                (string)(device.GetPropertyValue("DeviceID") != null ? device.GetPropertyValue("DeviceID") : ""),
                                (string)(device.GetPropertyValue("PNPDeviceID") != null ? device.GetPropertyValue("PNPDeviceID") : ""),
                                COMPort,
                                name
                            ));
                        }
                    }
                }

                collection.Dispose();
            }
            catch (Exception e)
            {
                // Errors are logged rather than rethrown, so callers still get a list, holding the
                // devices found before the failure.
                log.Error("Unexpected error:", e);
                collection.Dispose();
            }

            // Cached for isMyDeviceConnected; this runs after the try block, so a failed scan also
            // updates the flag.
            deviceConnected = devices.Count > 0;
            return devices;
        }

        /// <summary>
        /// Returns the cached result of the last scan without querying WMI, so it stays false until
        /// some scan has run.
        /// </summary>
        public Boolean isMyDeviceConnected()
        {
            return deviceConnected;
        }

        public Boolean isDeviceConnected()
        {
            // Scans again, which also refreshes the cached flag, then logs the details of each
            // device found.
            List<USBDeviceInfo> devices = getHubDevice();
            
            if (devices.Count == 0)
            {
                 log.Info("EVTARIX Bluetooth® Adapter not connected.");
                 return false;

            } else
            {
                log.Info("EVTARIX Bluetooth® Adapter connected.");
                foreach (USBDeviceInfo di in devices)
                {
                    log.Debug("Device ID: " + di.DeviceID + ", PNP Device ID: " + di.PnpDeviceID
                        + ", COM Port: " + di.COMport + ", Description: " + di.Description);
                }
                return true;
            }
        }

        /*
         *  Return first device detected
         */
        public USBDeviceInfo getDeviceInfo()
        {
            // Each call runs a new scan and returns only the first device, or null when the list
            // is empty.
            List<USBDeviceInfo> devices = getHubDevice();

            foreach (USBDeviceInfo di in devices) 
            {
                return di;
            }

            log.Info("No device found.");
            return null;
        }


    }
}
