// Stand-in for the NuGet package Usb.Net and for the USB bus (neither is available here): the
// plugged-in HID devices are the lines of the file named by the environment variable
// USBHOST_DEVICES, each "vid pid display name" with the ids in hex, read at each enumeration.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Device.Net;

namespace Usb.Net.Windows
{
    public class WindowsUsbDeviceFactory
    {
        public static void Register(DebugLogger logger, DebugTracer tracer)
        {
            DeviceManager.Current.DeviceFactories.Add(new WindowsUsbDeviceFactory());
        }

        /// <summary>
        /// No variable or no file: no devices. A line that is not "hex hex name" throws.
        /// </summary>
        internal List<ConnectedDeviceDefinition> GetConnectedDeviceDefinitions()
        {
            var path = Environment.GetEnvironmentVariable("USBHOST_DEVICES");
            if (path == null || !File.Exists(path))
                return new List<ConnectedDeviceDefinition>();

            return File.ReadAllLines(path).Select(line =>
            {
                var parts = line.Split(new[] { ' ' }, 3);
                if (parts.Length != 3)
                    throw new FormatException("Not a 'vid pid name' line: " + line);
                return new ConnectedDeviceDefinition
                {
                    VendorId = uint.Parse(parts[0], NumberStyles.HexNumber),
                    ProductId = uint.Parse(parts[1], NumberStyles.HexNumber),
                    DeviceType = DeviceType.Hid,
                    DisplayName = parts[2]
                };
            }).ToList();
        }
    }
}
