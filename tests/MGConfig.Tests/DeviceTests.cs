/*
 * Runs each DeviceInterface job over UDP on loopback against DeviceStandIn instances, then checks
 * what DeviceInterface returns and the state DeviceStandIn ends with. Each test starts its own
 * DeviceStandIn on port 50070 inside a using block, so the socket is closed before the next test
 * binds that port. The last test binds the port itself with a bare UdpClient and sends a reply it
 * builds by hand.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MGConfig.Comm;
using MGConfig.Data;
using MGConfig.Stubs;
using Xunit;

namespace MGConfig.Tests
{
    /// <summary>
    /// Each job through DeviceInterface against the device stand-in, with the UdpInterface set up
    /// as MainWindow sets it up for IP mode (any local address, the device's address as target) or
    /// for Broadcast mode (bound to a NIC, here 127.0.0.1, sending to 255.255.255.255).
    /// </summary>
    public class DeviceTests
    {
        const string DeviceAddress = "127.0.0.2";

        readonly DeviceInterface device_interface = new DeviceInterface();

        static UdpInterface IpComm(string target)
        {
            return new UdpInterface { TargetAddress = target, BindingIpAddress = IPAddress.Any.ToString() };
        }

        /// <summary>
        /// Searches in IP mode at DeviceAddress and fails unless the search succeeds and finds
        /// exactly one device. Assert.Single returns that entry.
        /// </summary>
        async Task<DeviceConfig> SearchOne()
        {
            var list = new ObservableCollection<DeviceConfig>();
            Assert.Equal(CommResult.Success, await device_interface.Search(IpComm(DeviceAddress), list, false));
            return Assert.Single(list);
        }

        [Fact]
        public async Task SearchByIpReadsTheDevicesSettings()
        {
            using (var device = new DeviceStandIn { Model = 1, Description = "제1 공장 게이트웨이" })
            {
                // Moved off the default 1000, so the check below passes only if gate 1's own field
                // is read.
                device.Gates[1].Timeout = 3000;
                device.Start(DeviceAddress);

                DeviceConfig config = await SearchOne();

                // Model byte 1 should read as "MG-161" with one gate, and version 0x0105 as
                // "v1.05".
                Assert.Equal("MG-161", config.Model);
                Assert.False(config.IsTwoGateModel);
                Assert.Equal("v1.05", config.Version);
                Assert.Equal("제1 공장 게이트웨이", config.Description);
                Assert.Equal("SN-0001", config.SerialNumber);
                Assert.Equal("00:1A:2B:3C:4D:5E", config.MacAddress);
                // IpAddress comes from the record, which holds Loopback by default.
                // SearchActualAddress is where the reply came from.
                Assert.Equal("127.0.0.1", config.IpAddress);
                Assert.Equal("255.0.0.0", config.SubnetMask);
                Assert.Equal("503", config.Gate[1].TcpPort);
                Assert.Equal("3000", config.Gate[1].Timeout);
                Assert.Equal(SerialBaudrate.BPS_9600, config.Gate[0].Baudrate);
                Assert.Equal(DeviceAddress, config.SearchActualAddress);
            }

            // Runs after the using block has closed the socket. The prefilled entry shows that
            // Search empties the list even when the binding address cannot be opened.
            var list = new ObservableCollection<DeviceConfig> { new DeviceConfig() };
            var comm = new UdpInterface { TargetAddress = DeviceAddress, BindingIpAddress = "no address" };
            Assert.Equal(CommResult.FailedOpen, await device_interface.Search(comm, list, false));
            Assert.Empty(list);
        }

        [Fact]
        public async Task BroadcastSearchFindsEveryDevice()
        {
            using (var first = new DeviceStandIn { SerialNumber = "SN-A" })
            using (var second = new DeviceStandIn { SerialNumber = "SN-B", Mac = new byte[] { 0, 1, 2, 3, 4, 5 } })
            {
                first.Start("0.0.0.0");
                second.Start("0.0.0.0");

                var list = new ObservableCollection<DeviceConfig>();
                var comm = new UdpInterface { TargetAddress = IPAddress.Broadcast.ToString(), BindingIpAddress = "127.0.0.1" };

                Assert.Equal(CommResult.Success, await device_interface.Search(comm, list, true));
                // Replies come in no fixed order, so the serial numbers are sorted before
                // comparing.
                Assert.Equal(new[] { "SN-A", "SN-B" }, list.Select(c => c.SerialNumber).OrderBy(s => s));
            }
        }

        [Fact]
        public async Task SaveWritesTheSettingsThenResets()
        {
            using (var device = new DeviceStandIn())
            {
                device.Start(DeviceAddress);
                DeviceConfig config = await SearchOne();

                config.Description = "새 설명";
                config.IpAddress = "127.0.0.9";
                config.Gate[0].TcpPort = "1502";
                config.Gate[0].Timeout = "500";
                // DeviceStandIn stores a 0x13 record only when the payload is exactly one whole
                // record after five leading bytes. It does not rebind, so the next search still
                // reaches it at DeviceAddress.
                Assert.Equal(CommResult.Success, await device_interface.Download(IpComm(config.SearchActualAddress), config));

                DeviceConfig saved = await SearchOne();
                Assert.Equal("새 설명", saved.Description);
                Assert.Equal("127.0.0.9", saved.IpAddress);
                Assert.Equal("1502", saved.Gate[0].TcpPort);
                Assert.Equal("500", saved.Gate[0].Timeout);
                // The record reader skips the serial number and MAC, so they keep their old
                // values.
                Assert.Equal("SN-0001", saved.SerialNumber);
                Assert.Equal("00:1A:2B:3C:4D:5E", saved.MacAddress);

                Assert.Equal(CommResult.Success, await device_interface.DeviceReset(IpComm(DeviceAddress)));
                // DeviceStandIn sends no reply to 0x05 and counts the reset on its serve thread,
                // so the test waits up to 1000 ms.
                Assert.True(SpinWait.SpinUntil(() => device.Resets == 1, 1000));

                saved.IpAddress = "127.0.0.300";
                Assert.Equal(CommResult.InvalidConfigureData, await device_interface.Download(IpComm(DeviceAddress), saved));
                Assert.Equal("127.0.0.9", device.IpAddress.ToString());
            }
        }

        [Fact]
        public async Task FirmwareIsSentInChunksAndChecked()
        {
            // 1300 bytes make chunks 0, 1 and 2 (512, 512 and 276 bytes). StoreChunk takes each
            // one as the next chunk.
            byte[] firmware = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();

            using (var device = new DeviceStandIn())
            {
                device.Start(DeviceAddress);

                Assert.Equal(CommResult.Success, await device_interface.SendFirmwareData(IpComm(DeviceAddress), firmware));
                Assert.Equal(CommResult.Success, await device_interface.FinishFirmwareUpdate(IpComm(DeviceAddress), firmware));
                Assert.Equal(firmware, device.Firmware.ToArray());

                // Byte 5 goes from 35 to 36: the length stays the same but the sum rises by one,
                // so the 0x31 check fails.
                firmware[5]++;
                Assert.Equal(CommResult.FailedUpdateFirm, await device_interface.FinishFirmwareUpdate(IpComm(DeviceAddress), firmware));
            }
        }

        [Fact]
        public async Task StatusShowsTheDevicesState()
        {
            // Model 1 makes the status report one gate. The /24 mask sets the subnet apart from
            // the default 255.0.0.0.
            using (var device = new DeviceStandIn { Model = 1, SubnetMask = IPAddress.Parse("255.255.255.0") })
            {
                device.Start(DeviceAddress);
                var status = new DeviceStatus();

                Assert.Equal(CommResult.Success, await device_interface.GetStatus(IpComm(DeviceAddress), status));
                Assert.Equal("127.0.0.1", status.ip_address);
                Assert.Equal("255.255.255.0", status.subnet_mask);
                Assert.Equal("127.0.0.1", status.gateway_address);
                Assert.Equal("00:1A:2B:3C:4D:5E", status.mac_address);
                Assert.Equal(1, status.gate_number);
            }
        }

        [Fact]
        public async Task ReplyWithAWrongSumIsNotTaken()
        {
            // No DeviceStandIn here: a bare socket on the device's address and port plays the
            // device by hand.
            using (var device = new UdpClient(new IPEndPoint(IPAddress.Parse(DeviceAddress), 50070)))
            {
                // Not awaited yet, so the request can be received and answered first.
                Task<CommResult> status = device_interface.GetStatus(IpComm(DeviceAddress), new DeviceStatus());

                UdpReceiveResult request = await device.ReceiveAsync();
                // The status command with one byte of data, and a sum byte that is one off.
                byte[] reply = { 55, 133, 2, 0, 0x20, 1, 0x22, 202 };
                // The payload bytes 0x20 and 1 sum to 0x21, but the sum byte sent is 0x22.
                await device.SendAsync(reply, reply.Length, request.RemoteEndPoint);

                // The reply that fails the sum check is dropped, and the call ends as if no reply
                // came.
                Assert.Equal(CommResult.NotResponse, await status);
            }
        }
    }
}
