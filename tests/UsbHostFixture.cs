using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GalveMex.Common.DataStructure.Wcf;
using Xunit;

namespace GalveMex.UsbHostService.Tests
{
    /// <summary>
    /// Starts the process-wide UsbHost once, as Program does, on a devices file that the tests
    /// edit, with a few devices watched before the start so that the first poll binds them.
    /// </summary>
    public class UsbHostFixture
    {
        public static readonly UsbDeviceIdentifier Main = Identifier(0x0483, 0x5750, "Main Board");
        public static readonly UsbDeviceIdentifier Second = Identifier(0x0483, 0x5751, "Second");
        public static readonly UsbDeviceIdentifier Base = Identifier(0x0483, 0x5756, "Base");
        public static readonly UsbDeviceIdentifier Elbow = Identifier(0x0483, 0x5759, "Elbow Joint");

        private static readonly string DevicesFile = Path.GetTempFileName();
        private static readonly List<string> PluggedDevices = new List<string>();
        private static readonly StringWriter Output = new StringWriter();
        private static readonly TextWriter SynchronizedOutput = TextWriter.Synchronized(Output);

        private class ClientCallback : IUsbHostServiceCallback
        {
            public void ReceivedData(ReceivedDataItem item)
            {
            }
        }

        public UsbHostFixture()
        {
            Plug("1234 0001 Sensor Left", "1234 0001 Sensor Right", "1234 0002 Sensor Hub",
                "0483 5751 Second Board", "0483 5756 Base Plate", "0483 5759 Elbow Joint", "0483 5750 Main Board");
            Environment.SetEnvironmentVariable("USBHOST_DEVICES", DevicesFile);
            Console.SetOut(SynchronizedOutput);

            // Handed in by WCF inside a client's call; there is no OperationContext here.
            UsbHostService.CallbackService = new ClientCallback();
            foreach (var identifier in new[] { Main, Second, Base, Elbow })
                new UsbHostService().AddDeviceToListeningList(identifier);
            UsbHost.GetInstance().Start();
            Assert.True(new[] { Main, Second, Base, Elbow }.All(WaitBound));
        }

        public static UsbDeviceIdentifier Identifier(ushort vid, ushort pid, string deviceName)
        {
            return new UsbDeviceIdentifier { Vid = vid, Pid = pid, DeviceName = deviceName };
        }

        /// <summary>
        /// Rewrites the devices file in one rename, so that a poll never sees it half written.
        /// </summary>
        private static void WriteDevicesFile()
        {
            var newFile = Path.GetTempFileName();
            File.WriteAllLines(newFile, PluggedDevices);
            File.Replace(newFile, DevicesFile, null);
        }

        public static void Plug(params string[] devices)
        {
            PluggedDevices.AddRange(devices);
            WriteDevicesFile();
        }

        public static void Unplug(string device)
        {
            PluggedDevices.Remove(device);
            WriteDevicesFile();
        }

        public static int Printed(string text)
        {
            lock (SynchronizedOutput)
                return Regex.Matches(Output.ToString(), Regex.Escape(text)).Count;
        }

        /// <summary>
        /// Waits for the device's packet to come back, polling the queue and dropping other items.
        /// </summary>
        public static bool Received(UsbDeviceIdentifier identifier, byte[] packet, int milliseconds)
        {
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < deadline)
            {
                var item = UsbHost.GetInstance().TryGetReceivedDataItem();
                if (item == null)
                    Thread.Sleep(10);
                else if (item.DeviceIdentifier.StringId() == identifier.StringId() && item.Data.SequenceEqual(packet))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Sends a packet and waits for it to come back; the write to Main wakes the read loop
        /// when it waits on Main's read alone.
        /// </summary>
        public static bool Echoes(UsbDeviceIdentifier identifier, int milliseconds = 2000)
        {
            var packet = Guid.NewGuid().ToByteArray();
            UsbHost.GetInstance().SendPacket(packet, packet.Length, identifier);
            UsbHost.GetInstance().SendPacket(new byte[] { 0 }, 1, Main);
            return Received(identifier, packet, milliseconds);
        }

        /// <summary>
        /// Waits up to two poll intervals of the listener for the device to be bound.
        /// </summary>
        public static bool WaitBound(UsbDeviceIdentifier identifier)
        {
            var deadline = DateTime.Now.AddSeconds(12);
            while (DateTime.Now < deadline)
            {
                if (Echoes(identifier, 300))
                    return true;
            }
            return false;
        }
    }

    [CollectionDefinition("UsbHost")]
    public class UsbHostCollection : ICollectionFixture<UsbHostFixture>
    {
    }
}
