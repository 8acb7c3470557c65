/*
 * Carries one packet read from a device to the client, tagged with the identifier it was watched
 * under.
 */
using System.Runtime.Serialization;

namespace GalveMex.Common.DataStructure.Wcf
{
    [DataContract]
    public class ReceivedDataItem
    {
        [DataMember]
        public UsbDeviceIdentifier DeviceIdentifier { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }
}
