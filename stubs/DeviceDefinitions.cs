// Stand-in for the NuGet package Device.Net (not served here): the device definitions and the
// filter that the listener and DeviceManager match them with.
namespace Device.Net
{
    public enum DeviceType
    {
        Hid
    }

    public class FilterDeviceDefinition
    {
        public uint? VendorId { get; set; }
        public uint? ProductId { get; set; }
        public DeviceType? DeviceType { get; set; }
        public string DisplayName { get; set; }

        /// <summary>
        /// Each member that is set must equal the device's; the display name need only begin the
        /// device's.
        /// </summary>
        internal bool IsMatch(ConnectedDeviceDefinition device)
        {
            return (VendorId == null || VendorId == device.VendorId)
                && (ProductId == null || ProductId == device.ProductId)
                && (DeviceType == null || DeviceType == device.DeviceType)
                && (DisplayName == null || device.DisplayName.StartsWith(DisplayName, System.StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// A plugged-in device: the same members as a filter, all of them set.
    /// </summary>
    public class ConnectedDeviceDefinition : FilterDeviceDefinition
    {
    }
}
