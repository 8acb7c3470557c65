/*
 * Hosts the USB service over a local named pipe, starts the USB reader, then spends the rest of
 * the process forwarding received data. The endpoint is opened and `UsbHost` started before
 * "[SERVICE_READY]" is printed. The main thread then loops forever: it takes one item at a time
 * from the `UsbHost` queue and pushes it to the client callback, sleeping 10 ms when the queue is
 * empty. Unhandled exceptions and USB library errors both end the process with exit code 1.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using GalveMex.Common.DataStructure.Wcf; 

namespace GalveMex.UsbHostService
{
    internal static class Program
    {
        private static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionProcess;
            Device.Net.Exceptions.AbortedExitHandler.ErrorOccurred += DeviceDotNet_ErrorOccurred;

            ServiceHost serviceHost = new ServiceHost(typeof (UsbHostService), new Uri("net.pipe://localhost/GalveMex"));

            // 1024*1024*32 = 33,554,432 bytes is the largest message a client can send, such as a
            // `SendPacket` buffer.
            NetNamedPipeBinding binding =new NetNamedPipeBinding()
            {
                MaxReceivedMessageSize = 1024*1024*32
            }; 
            serviceHost.AddServiceEndpoint(typeof (IUsbHostService), binding, "UsbHostService");
            serviceHost.Open();

            Console.WriteLine("Service started. Available in the following endpoints:");
            foreach (ServiceEndpoint endpoint in serviceHost.Description.Endpoints)
            {
                Console.WriteLine(endpoint.ListenUri.AbsoluteUri);
            }


            UsbHost.GetInstance().Start();

            Console.WriteLine("");
            Console.WriteLine("[SERVICE_READY]");
            Console.WriteLine("");

            while (true)
            {
                var item = UsbHost.GetInstance().TryGetReceivedDataItem();
                // With no callback registered, the item is still dequeued and is dropped.
                if (item != null)
                    UsbHostService.CallbackService?.ReceivedData(item);
                else
                    System.Threading.Thread.Sleep(10);
            }
        }

        private static void UnhandledExceptionProcess(object sender, UnhandledExceptionEventArgs args)
        {
            var exception = (Exception) args.ExceptionObject;
            Console.WriteLine();
            Console.WriteLine("Caught an unhandled exception: {0}", exception.Message);
            Console.WriteLine("Program will exit with error.");
            Console.WriteLine();
            // Ends the process instead of letting the runtime continue its own crash handling.
            Environment.Exit(1);
        }

        private static void DeviceDotNet_ErrorOccurred(object sender, EventArgs e)
        {
            Console.WriteLine();
            Console.WriteLine("USB library has thrown an exception.");
            Console.WriteLine("Program will exit with error.");
            Console.WriteLine();
            Environment.Exit(1);
        }
    }

}
