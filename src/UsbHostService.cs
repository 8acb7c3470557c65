using System;
using System.Collections.Generic;
using System.Linq; 
using System.ServiceModel;
using GalveMex.Common.DataStructure.Wcf;

namespace GalveMex.UsbHostService
{
    /// <summary>
    /// Single instance, so every client call shares this object and the static callback.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class UsbHostService : IUsbHostService
    {
        /// <summary>
        /// Set from the first client that registers a device and kept while its channel is open;
        /// once that channel is closed or faulted, the next client that registers replaces it.
        /// </summary>
        public static IUsbHostServiceCallback CallbackService { get; set; }


        public List<UsbDeviceIdentifier> GetConnectedDeviceList(uint vid, uint pid)
        {
            return UsbHost.GetInstance().GetConnectedDeviceDefinitions(vid, pid);
        }

        public void AddDeviceToListeningList(UsbDeviceIdentifier identifier)
        {
            if (CallbackService == null || (CallbackService as ICommunicationObject)?.State > CommunicationState.Opened)
            {
                // Captured here because this is the first call that makes received data relevant
                // to the client.
                CallbackService = OperationContext.Current.GetCallbackChannel<IUsbHostServiceCallback>();
            }
            UsbHost.GetInstance().AddDeviceToListeningList(identifier);
        }

        public void SendPacket(byte[] packetBuffer, int packetLength, UsbDeviceIdentifier targetUsbDeviceIdentifier)
        {
            UsbHost.GetInstance().SendPacket(packetBuffer, packetLength, targetUsbDeviceIdentifier);
        }

        /// <summary>
        /// Lets a client poll the queue directly; each item goes either to this caller or to the
        /// callback loop, never both.
        /// </summary>
        public ReceivedDataItem TryGetReceivedDataItem()
        {
            return UsbHost.GetInstance().TryGetReceivedDataItem();
        }
    }
}
