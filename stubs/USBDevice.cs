// Stand-in for a WinUSB library's device class: only what Executors calls. The devices plugged
// into this computer are the folder named by DEVICES_DIR; a WinUSB interface is the file named by
// its GUID there, and each control transfer sent to it is appended to that file as a line.
using System;
using System.IO;

namespace LanleTro.Utilities.WinUsb
{
    class USBDevice : IDisposable
    {
        private readonly string interfacePath;

        private USBDevice(string interfacePath)
        {
            this.interfacePath = interfacePath;
        }

        public static USBDevice GetSingleDevice(Guid interfaceGuid)
        {
            string devicesDir = Environment.GetEnvironmentVariable("DEVICES_DIR");
            if (String.IsNullOrEmpty(devicesDir))
            {
                return null;
            }
            string interfacePath = Path.Combine(devicesDir, interfaceGuid.ToString());
            return File.Exists(interfacePath) ? new USBDevice(interfacePath) : null;
        }

        public void ControlOut(byte requestType, byte request, int value, int index)
        {
            File.AppendAllText(interfacePath, requestType + " " + request + " " + value + " " + index + "\n");
        }

        public void Dispose()
        {
        }
    }
}
