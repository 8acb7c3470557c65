/*
 * Exercises UsbHostService and the process-wide UsbHost against loopback devices that echo every
 * write. All tests share the fixture's started host, its devices file and its captured console
 * output, so plugging and watching done in one test stays visible to the others. A send followed
 * by a matching received item proves a device is bound; a send to an unbound or unwatched
 * identifier yields nothing. Tests that check printed notices count them before and after acting,
 * because the output builds up across the whole collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GalveMex.Common.DataStructure.Wcf;
using Xunit;
using static GalveMex.UsbHostService.Tests.UsbHostFixture;

namespace GalveMex.UsbHostService.Tests
{
    /// <summary>
    /// Calls through UsbHostService and the one UsbHost of the process, on the stand-in devices.
    /// </summary>
    [Collection("UsbHost")]
    public class UsbHostTests
    {
        private readonly UsbHostService _service = new UsbHostService();

        [Fact]
        public void Lists_the_connected_devices_that_match()
        {
            // Matches by vid and pid only: "Sensor Hub" has pid 0002 and is left out, and the
            // order follows the devices file.
            var listed = _service.GetConnectedDeviceList(0x1234, 0x0001);

            Assert.Equal(new[] { "Sensor Left", "Sensor Right" }, listed.Select(d => d.DeviceName));
            Assert.All(listed, d => Assert.True(d.Vid == 0x1234 && d.Pid == 0x0001));
            Assert.Contains("Main Board", UsbHost.GetInstance().GetConnectedDeviceDefinitions().Select(d => d.DeviceName));
            // The name argument is a prefix, so "Sensor R" picks "Sensor Right" alone.
            Assert.Equal("Sensor Right", UsbHost.GetInstance().GetConnectedDeviceDefinitions(0x1234, 0x0001, "Sensor R").Single().DeviceName);
        }

        [Fact]
        public void Watching_binds_a_device_by_vid_pid_and_name_prefix()
        {
            var wrongVid = Identifier(0x0484, 0x5753, "Wrist");
            var wrongPid = Identifier(0x0483, 0x5754, "Wrist");
            // "Joint" occurs inside "Wrist Joint" but does not begin it, so this filter never
            // binds.
            var notAPrefix = Identifier(0x0483, 0x5753, "Joint");
            var prefix = Identifier(0x0483, 0x5753, "Wrist");
            var emptyName = Identifier(0x0483, 0x5758, "");
            var noName = Identifier(0x0483, 0x575A, null);
            Plug("0483 5753 Wrist Joint", "0483 5758 Gripper", "0483 575A Hand");
            foreach (var identifier in new[] { wrongVid, wrongPid, notAPrefix, prefix, emptyName, noName })
                _service.AddDeviceToListeningList(identifier);

            // All six were watched before the same poll, so once prefix is bound, one echo each is
            // enough for the others.
            Assert.True(WaitBound(prefix));
            Assert.True(Echoes(emptyName));
            // The last identifier names the device exactly, yet it was never watched, so sends to
            // it are dropped: sends are routed by the watched identifier, not by the device's
            // name.
            Assert.True(Echoes(noName));
            // Watched but not bound, and not watched at all: the send is ignored.
            Assert.DoesNotContain(new[] { wrongVid, wrongPid, notAPrefix, Identifier(0x0483, 0x5753, "Wrist Joint") }, id => Echoes(id, 300));
        }

        [Fact]
        public void Received_data_is_queued_with_the_watched_identifier_and_only_the_bytes_read()
        {
            // Drains items left by earlier tests, such as the one-byte packets Echoes sends to
            // Main.
            Thread.Sleep(100);
            while (_service.TryGetReceivedDataItem() != null)
            {
            }

            _service.SendPacket(new byte[] { 1, 2, 3 }, 3, Second);
            _service.SendPacket(new byte[] { 4, 5 }, 2, Main);
            var items = new List<ReceivedDataItem>();
            var deadline = DateTime.Now.AddSeconds(2);
            while (items.Count < 2 && DateTime.Now < deadline)
            {
                var item = _service.TryGetReceivedDataItem();
                if (item != null)
                    items.Add(item);
            }

            // Matching is by reference: the item carries the very identifier object that was
            // watched, and Data holds the 3 bytes read, not the 64-byte report.
            Assert.Equal(new byte[] { 1, 2, 3 }, items.Single(i => i.DeviceIdentifier == Second).Data);
            Assert.Equal(new byte[] { 4, 5 }, items.Single(i => i.DeviceIdentifier == Main).Data);
            // Each send comes back exactly once.
            Assert.Null(_service.TryGetReceivedDataItem());
        }

        [Fact]
        public void Watching_and_removing_while_data_arrives_disturbs_no_read()
        {
            // Faults are counted before and after, because the output accumulates.
            var faults = Printed("USB RX Thread Exception:");
            // Pid 57FF appears on no plugged line, so these 500 are watched but never bound.
            var notPlugged = Enumerable.Range(0, 500).Select(i => Identifier(0x0483, 0x57FF, "Nowhere " + i)).ToList();
            // The first pass adds all 500 through the service and the second removes them through
            // the host, while every step keeps a read on Main busy.
            foreach (var watch in new Action<UsbDeviceIdentifier>[] { _service.AddDeviceToListeningList, UsbHost.GetInstance().RemoveDeviceFromListeningList })
            {
                foreach (var identifier in notPlugged)
                {
                    _service.SendPacket(new byte[] { 1 }, 1, Main);
                    watch(identifier);
                }
            }

            Assert.True(Echoes(Main));
            Assert.Equal(faults, Printed("USB RX Thread Exception:"));
        }

        [Fact]
        public void Sends_the_first_packetLength_bytes_to_the_bound_device()
        {
            // With packetLength 4 only bytes 9, 8, 7 and 6 go out, and those four come back.
            _service.SendPacket(new byte[] { 9, 8, 7, 6, 5, 4 }, 4, Main);

            Assert.True(Received(Main, new byte[] { 9, 8, 7, 6 }, 2000));
        }

        [Fact]
        public void Removing_drops_the_entry_and_its_filter()
        {
            // Removal uses a new object with the same vid, pid and name as the watched one.
            UsbHost.GetInstance().RemoveDeviceFromListeningList(Identifier(0x0483, 0x5756, "Base"));
            Assert.False(Echoes(Base, 300));

            var shoulder = Identifier(0x0483, 0x5757, "Shoulder");
            var initialized = Printed("A device has been initialized");
            // "Base Plate 2" begins with "Base", so a leftover Base filter would add a second
            // initialized notice on top of Shoulder's.
            Plug("0483 5756 Base Plate 2", "0483 5757 Shoulder");
            _service.AddDeviceToListeningList(shoulder);

            Assert.True(WaitBound(shoulder));
            Assert.Equal(initialized + 1, Printed("A device has been initialized"));
        }

        [Fact]
        public void Unplugging_a_watched_device_prints_the_disconnect_notice()
        {
            // Elbow was watched and bound by the fixture; once its line is gone, the next poll
            // drops it.
            Unplug("0483 5759 Elbow Joint");

            var deadline = DateTime.Now.AddSeconds(12);
            while (Printed("A device has been disconnected") == 0 && DateTime.Now < deadline)
                Thread.Sleep(50);
            Assert.Equal(1, Printed("A device has been disconnected"));
        }

        [Fact]
        public void Stop_leaves_the_read_loop_idle()
        {
            // UsbHost is one per process: this one lives and stops in a domain of its own.
            var domain = AppDomain.CreateDomain("Stop", null, AppDomain.CurrentDomain.SetupInformation);
            // A separate AppDomain has its own static UsbHost; results come back through SetData
            // and GetData because the callback runs inside that domain.
            domain.DoCallBack(StopAndSend);

            Assert.Equal(true, domain.GetData("bound"));
            Assert.Equal(false, domain.GetData("readAfterStop"));
        }

        private static void StopAndSend()
        {
            var host = UsbHost.GetInstance();
            host.AddDeviceToListeningList(Main);
            host.Start();
            // The environment variable is process-wide, so this host reads the fixture's devices
            // file, where Main is plugged.
            AppDomain.CurrentDomain.SetData("bound", WaitBound(Main));

            host.Stop();
            // A read still pending takes the first packet; no new read takes the second.
            host.SendPacket(new byte[] { 1 }, 1, Main);
            host.SendPacket(new byte[] { 2 }, 1, Main);
            // Received also drains the item for packet 1 if it arrives; only packet 2 decides the
            // result.
            AppDomain.CurrentDomain.SetData("readAfterStop", Received(Main, new byte[] { 2 }, 1500));
        }
    }
}
