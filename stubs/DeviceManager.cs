// Stand-in for the NuGet package Device.Net (not served here): lists the devices that the
// registered factories find.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Usb.Net.Windows;

namespace Device.Net
{
    public class DeviceManager
    {
        public static DeviceManager Current { get; } = new DeviceManager();

        internal List<WindowsUsbDeviceFactory> DeviceFactories { get; } = new List<WindowsUsbDeviceFactory>();

        /// <summary>
        /// The connected devices that match the filter; a null filter matches all.
        /// </summary>
        public Task<IEnumerable<ConnectedDeviceDefinition>> GetConnectedDeviceDefinitionsAsync(FilterDeviceDefinition filterDeviceDefinition)
        {
            return Task.Run(() => GetConnectedDeviceDefinitions()
                .Where(d => filterDeviceDefinition == null || filterDeviceDefinition.IsMatch(d)));
        }

        internal List<ConnectedDeviceDefinition> GetConnectedDeviceDefinitions()
        {
            return DeviceFactories.SelectMany(f => f.GetConnectedDeviceDefinitions()).ToList();
        }
    }
}
