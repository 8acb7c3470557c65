using System.Collections.Generic;
using System.ServiceModel;

namespace GalveMex.Common.DataStructure.Wcf
{
    /// <summary>
    /// Service through which a client lists, watches and writes to USB HID devices; the data they
    /// send comes back through the callback contract or by polling.
    /// </summary>
    [ServiceContract(CallbackContract = typeof (IUsbHostServiceCallback))]
    public interface IUsbHostService
    {
        [OperationContract]
        List<UsbDeviceIdentifier> GetConnectedDeviceList(uint vid, uint pid);

        [OperationContract]
        void AddDeviceToListeningList(UsbDeviceIdentifier identifier);

        [OperationContract]
        void SendPacket(byte[] packetBuffer, int packetLength, UsbDeviceIdentifier targetUsbDeviceIdentifier);

        [OperationContract]
        ReceivedDataItem TryGetReceivedDataItem();
    }
}
