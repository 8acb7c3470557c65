using System.ServiceModel;

namespace GalveMex.Common.DataStructure.Wcf
{
    /// <summary>
    /// Implemented by the client; the host pushes each received data item to it.
    /// </summary>
    public interface IUsbHostServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void ReceivedData(ReceivedDataItem item);
    }
}
