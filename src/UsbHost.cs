/*
 * Manages a single process-wide set of watched USB HID devices. Service calls register
 * identifiers: each one gets an entry keyed by its string id and a filter on the device listener.
 * When the listener initializes a device, `_deviceListener_DeviceInitialized` binds it to the
 * first matching entry. `Start` runs a background loop that keeps one pending read per bound
 * device and queues each completed read. `Program` drains that queue through
 * `TryGetReceivedDataItem`, and `SendPacket` writes to a bound device. `Stop` only pauses the
 * loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalveMex.Common.DataStructure.Wcf;
using Device.Net;
using Device.Net.Exceptions;
using Usb.Net.Windows;

namespace GalveMex.UsbHostService
{
    public class UsbHost
    {
        /// <summary>
        /// The constructor runs when the type is first used, which registers the USB factory before
        /// any other member runs.
        /// </summary>
        private static UsbHost _instance = new UsbHost();
        

        private DeviceListener _usbDeviceListener = null;
        private bool _stoppingOrStopped = false;

        /// <summary>
        /// Keyed by UsbDeviceIdentifier.StringId(); read from the RX task and the event handlers
        /// while service calls write to it, so it is a concurrent dictionary.
        /// </summary>
        private ConcurrentDictionary<string, DeviceItem> _deviceItems = new ConcurrentDictionary<string, DeviceItem>();
        private ConcurrentQueue<ReceivedDataItem> _receivedDataItemQueue=new ConcurrentQueue<ReceivedDataItem>();

        
        private static readonly DebugLogger _debugLogger = new DebugLogger();
        private static readonly DebugTracer _debugTracer = new DebugTracer();



        private class DeviceItem
        {
            public UsbDeviceIdentifier DeviceIdentifier { get; set; }
            public FilterDeviceDefinition FilterDeviceDefinition { get; set; }
            public IDevice UsbDevice{ get; set; }
            public Task<ReadResult> ReadAsyncTask { get; set; } 
        }



        public static UsbHost GetInstance()
        {
            return _instance;
        }

        private UsbHost()
        {
            // Registers the Windows USB factory with the shared device manager, which
            // `GetConnectedDeviceDefinitions` later queries.
            WindowsUsbDeviceFactory.Register(_debugLogger, _debugTracer);

            // The listener starts with no filters; `AddDeviceToListeningList` adds one for each
            // registered identifier.
            _usbDeviceListener = new DeviceListener(new List<FilterDeviceDefinition>(), 6000)
            {
                Logger = new DebugLogger()
            };

            _usbDeviceListener.DeviceDisconnected += _deviceListener_DeviceDisconnected;
            _usbDeviceListener.DeviceInitialized += _deviceListener_DeviceInitialized;

        }

        public List<UsbDeviceIdentifier> GetConnectedDeviceDefinitions()
        {
            // A null filter is passed through to the device manager unchanged.
            return GetConnectedDeviceDefinitions(null);
        }

        public List<UsbDeviceIdentifier> GetConnectedDeviceDefinitions(uint vid, uint pid, string displayName=null)
        {
            var filterDeviceDefinition = new FilterDeviceDefinition()
            {
                DeviceType = DeviceType.Hid,
                VendorId = vid,
                ProductId = pid,
                DisplayName = displayName
            };
            return GetConnectedDeviceDefinitions(filterDeviceDefinition);
        }


        private List<UsbDeviceIdentifier> GetConnectedDeviceDefinitions(FilterDeviceDefinition filterDeviceDefinition)
        {
            // Blocks the calling service thread until enumeration completes; a failure surfaces
            // from `.Result` as an `AggregateException`.
            var task = Task.Run(() => DeviceManager.Current.GetConnectedDeviceDefinitionsAsync(filterDeviceDefinition));
            var defs = task.Result;

            List<UsbDeviceIdentifier> retlist=new List<UsbDeviceIdentifier>();
            foreach (var def in defs)
            {
                retlist.Add(new UsbDeviceIdentifier()
                {
                    Vid = (ushort) (def.VendorId ?? 0),
                    Pid = (ushort) (def.ProductId ?? 0),
                    DeviceName = def.DisplayName
                });
            }

            return retlist;
        }

        public void AddDeviceToListeningList(UsbDeviceIdentifier identifier)
        {
            var filterDeviceDefinition = new FilterDeviceDefinition()
            {
                DeviceType = DeviceType.Hid,
                VendorId = identifier.Vid,
                ProductId = identifier.Pid,
                DisplayName = identifier.DeviceName
            };

            // Re-adding an identifier already watched keeps its entry, the device bound to it and
            // its one filter.
            if (_deviceItems.ContainsKey(identifier.StringId()))
                return;
            // The entry is stored before the filter is added, so a device the listener initializes
            // through that filter finds an entry to bind to.
            _deviceItems[identifier.StringId()] = new DeviceItem()
            {
                DeviceIdentifier = identifier,
                FilterDeviceDefinition = filterDeviceDefinition,
                UsbDevice = null
            };

            _usbDeviceListener.FilterDeviceDefinitions.Add(filterDeviceDefinition);
        }

        public void RemoveDeviceFromListeningList(UsbDeviceIdentifier targetIdentifier)
        {
            // Keys are unique, so at most one key matches; it is collected first and removed
            // afterwards, rather than removed during the enumeration.
            List<string> removedKeyList=new List<string>();
            foreach (var key in _deviceItems.Keys)
            {
                if (key == targetIdentifier.StringId())
                {
                    removedKeyList.Add(key);
                }
            }

            foreach (var removedKey in removedKeyList)
            {
                // The filter stored in the entry is the only one added for it.
                var filterDeviceDefinition = _deviceItems[removedKey].FilterDeviceDefinition;
                if (_usbDeviceListener.FilterDeviceDefinitions.Contains(filterDeviceDefinition))
                {
                    _usbDeviceListener.FilterDeviceDefinitions.Remove(filterDeviceDefinition);
                }
                // Removing the entry also drops its bound device, so the next read pass no longer
                // waits on it.
                _deviceItems.TryRemove(removedKey, out _);
            }
        }

        public void Start()
        {

#pragma warning disable 4014
            _usbDeviceListener.Start();

            // The loop never ends; after `Stop` it only idles, checking the flag once a second.
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        if (_stoppingOrStopped)
                        {
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }

                        var taskList = new List<Task<ReadResult>>();
                        var deviceItemList = new List<DeviceItem>();
                        foreach (var deviceItem in _deviceItems.Values)
                        {
                            var usbDevice = deviceItem.UsbDevice;
                            if (usbDevice != null)
                            {
                                // A read still pending from an earlier pass is reused, so each
                                // device has at most one outstanding read.
                                if (deviceItem.ReadAsyncTask == null)
                                {
                                    deviceItem.ReadAsyncTask = usbDevice.ReadAsync();
                                }
                                taskList.Add(deviceItem.ReadAsyncTask);
                                deviceItemList.Add(deviceItem);
                            }
                        }
                        if (taskList.Count == 0)
                        {
                            // No device is bound yet, so the loop checks again after 500 ms.
                            System.Threading.Thread.Sleep(500);
                            continue;
                        }

                        if (_stoppingOrStopped) continue;

                        // `taskList` and `deviceItemList` are filled in step, so `idx` selects the
                        // same device in both. A device bound while this call blocks joins only on
                        // the next pass.
                        var idx = Task.WaitAny(taskList.ToArray());

                        // Cleared before the result is read, even if the read failed, so the next
                        // pass starts a new read on this device.
                        deviceItemList[idx].ReadAsyncTask = null;
                        // A failed read throws here; the catch below logs it and the loop carries
                        // on.
                        var result = taskList[idx].Result;


                        // Only the bytes actually read are kept: with `BytesRead` 8, an 8-byte
                        // array is queued whatever the size of `Data`.
                        byte[] receivedBuffer = new byte[result.BytesRead];
                        Array.Copy(result.Data, receivedBuffer, result.BytesRead);

                        _receivedDataItemQueue.Enqueue(new ReceivedDataItem()
                        {
                            DeviceIdentifier = deviceItemList[idx].DeviceIdentifier,
                            Data = receivedBuffer
                        });

                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("USB RX Thread Exception:");
                        Console.WriteLine(e.StackTrace);
                    }
                }
            }); 
        }

        /// <summary>
        /// Never blocks; returns null when the queue is empty.
        /// </summary>
        public ReceivedDataItem TryGetReceivedDataItem()
        {
            ReceivedDataItem item;
            if (_receivedDataItemQueue.TryDequeue(out item))
                return item;
            else
                return null;
        }

        private void _deviceListener_DeviceInitialized(object sender, DeviceEventArgs e)
        {
            Console.WriteLine("A device has been initialized");

            IDevice device = e.Device;
            var def = device.ConnectedDeviceDefinition;
            // A missing id becomes 0, which matches only an entry registered with id 0.
            UInt32 vid = def.VendorId ?? 0;
            UInt32 pid = def.ProductId ?? 0;
            var displayName = def.DisplayName ?? "";

            foreach (var key in _deviceItems.Keys)
            {
                // An empty or null registered name matches any display name; a device with no
                // display name matches only those.
                if ( vid == _deviceItems[key].DeviceIdentifier.Vid && pid == _deviceItems[key].DeviceIdentifier.Pid && displayName.StartsWith(_deviceItems[key].DeviceIdentifier.DeviceName ?? ""))
                {
                    // Replaces any device bound earlier; the first matching entry in key order
                    // wins. For example, the name "Pad" matches "Pad Pro".
                    _deviceItems[key].UsbDevice = device;
                    return;
                }
            }
        }

        private void _deviceListener_DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            // Only logs; the entry keeps its bound device.
            Console.WriteLine("A device has been disconnected");
        }

        public void Stop()
        {
            // The flag makes the read loop idle before the listener is stopped and disposed.
            _stoppingOrStopped = true;

            _usbDeviceListener.Stop();
            _usbDeviceListener.Dispose();
        }


        public void SendPacket(byte[] packetBuffer, int packetLength, UsbDeviceIdentifier targetUsbDeviceIdentifier)
        {

            // The letters A to E trace how far the call got: output ending at A means the
            // identifier is not registered, and output ending at B means no device is bound.
            Console.Write("[[[");
            Console.Write("A");
            if (!_deviceItems.ContainsKey(targetUsbDeviceIdentifier.StringId()))
                return;
            Console.Write("B");
            IDevice device = _deviceItems[targetUsbDeviceIdentifier.StringId()].UsbDevice;
            if (device == null) return;
            Console.Write("C");
            byte[] trimedPacketBuffer = new byte[packetLength];
            // A `packetLength` larger than the buffer makes `Array.Copy` throw.
            Array.Copy(packetBuffer, trimedPacketBuffer, packetLength);
            Console.Write("D");
            // The returned task is not awaited, so the method returns once the write has been
            // started.
            device.WriteAsync(trimedPacketBuffer);
            Console.Write("E");
            Console.WriteLine("]]]");
        }
    }
}
