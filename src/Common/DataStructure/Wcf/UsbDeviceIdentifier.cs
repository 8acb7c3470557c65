using System.Runtime.Serialization;

namespace GalveMex.Common.DataStructure.Wcf
{
    [DataContract]
    public class UsbDeviceIdentifier
    {
        [DataMember]
        public ushort Vid { get; set; }

        [DataMember]
        public ushort Pid { get; set; }

        /// <summary>
        /// The device's display name, or a prefix of it when the identifier is used to watch.
        /// </summary>
        [DataMember]
        public string DeviceName { get; set; }

        /// <summary>
        /// Key made from all three members, so identifiers that arrive in separate calls compare
        /// equal.
        /// </summary>
        public string StringId()
        {
            return string.Format("{0:X4}:{1:X4}:{2}", Vid, Pid, DeviceName);
        }
    }
}
