// Stand-in for the NuGet package Device.Net and for the USB HID hardware (neither is available
// here): each device is a loopback whose next read returns the next packet written to it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Device.Net
{
    public interface IDevice
    {
        ConnectedDeviceDefinition ConnectedDeviceDefinition { get; }
        Task<ReadResult> ReadAsync();
        Task WriteAsync(byte[] data);
    }

    public class ReadResult
    {
        public ReadResult(byte[] data, int bytesRead)
        {
            Data = data;
            BytesRead = bytesRead;
        }

        public byte[] Data { get; }
        public int BytesRead { get; }
    }

    internal class LoopbackDevice : IDevice
    {
        private const int ReportLength = 64;
        private readonly ConcurrentQueue<byte[]> _writtenPackets = new ConcurrentQueue<byte[]>();
        private readonly SemaphoreSlim _writtenCount = new SemaphoreSlim(0);

        public LoopbackDevice(ConnectedDeviceDefinition connectedDeviceDefinition)
        {
            ConnectedDeviceDefinition = connectedDeviceDefinition;
        }

        public ConnectedDeviceDefinition ConnectedDeviceDefinition { get; }

        /// <summary>
        /// Waits for a written packet and returns it in a report buffer of at least 64 bytes.
        /// </summary>
        public async Task<ReadResult> ReadAsync()
        {
            await _writtenCount.WaitAsync();
            byte[] packet;
            _writtenPackets.TryDequeue(out packet);
            var report = new byte[Math.Max(ReportLength, packet.Length)];
            Array.Copy(packet, report, packet.Length);
            return new ReadResult(report, packet.Length);
        }

        public Task WriteAsync(byte[] data)
        {
            _writtenPackets.Enqueue(data);
            _writtenCount.Release();
            return Task.CompletedTask;
        }
    }
}
