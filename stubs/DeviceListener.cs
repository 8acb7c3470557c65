// Stand-in for the NuGet package Device.Net (not served here): polls the plugged-in devices and
// reports the ones that match its filters as they come and go.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Device.Net.Exceptions;

namespace Device.Net
{
    public class DeviceEventArgs : EventArgs
    {
        public DeviceEventArgs(IDevice device)
        {
            Device = device;
        }

        public IDevice Device { get; }
    }

    public class DeviceListener : IDisposable
    {
        private readonly int _pollMilliseconds;
        private readonly Dictionary<string, IDevice> _devices = new Dictionary<string, IDevice>();
        private Timer _pollTimer;

        public DeviceListener(IEnumerable<FilterDeviceDefinition> filterDeviceDefinitions, int pollMilliseconds)
        {
            FilterDeviceDefinitions = new List<FilterDeviceDefinition>(filterDeviceDefinitions);
            _pollMilliseconds = pollMilliseconds;
        }

        public List<FilterDeviceDefinition> FilterDeviceDefinitions { get; }
        public DebugLogger Logger { get; set; }

        public event EventHandler<DeviceEventArgs> DeviceInitialized;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;

        public void Start()
        {
            _pollTimer = new Timer(_ => Poll(), null, 0, _pollMilliseconds);
        }

        public void Stop()
        {
            _pollTimer?.Dispose();
        }

        public void Dispose()
        {
            Stop();
            _devices.Clear();
        }

        /// <summary>
        /// Runs on a timer thread, so a failure to read the plugged-in devices is reported through
        /// AbortedExitHandler; exceptions from the event handlers are left uncaught.
        /// </summary>
        private void Poll()
        {
            List<ConnectedDeviceDefinition> plugged;
            try
            {
                plugged = DeviceManager.Current.GetConnectedDeviceDefinitions();
            }
            catch (Exception)
            {
                AbortedExitHandler.RaiseErrorOccurred(this);
                return;
            }

            var filters = FilterDeviceDefinitions.ToArray();
            foreach (var def in plugged)
            {
                if (!_devices.ContainsKey(Key(def)) && filters.Any(f => f.IsMatch(def)))
                {
                    var device = new LoopbackDevice(def);
                    _devices[Key(def)] = device;
                    DeviceInitialized?.Invoke(this, new DeviceEventArgs(device));
                }
            }

            foreach (var key in _devices.Keys.Except(plugged.Select(Key)).ToList())
            {
                var device = _devices[key];
                _devices.Remove(key);
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs(device));
            }
        }

        private static string Key(ConnectedDeviceDefinition def)
        {
            return def.VendorId + " " + def.ProductId + " " + def.DisplayName;
        }
    }
}
