/*
 * Sets DeviceConfig and GateConfig properties to values at their limits and just past them, then
 * checks the message each indexer returns. An empty string means the value passes.
 */
using MGConfig.Data;
using Xunit;

namespace MGConfig.Tests
{
    /// <summary>
    /// The messages that the Configuration tab shows, read through the IDataErrorInfo indexers as
    /// its bindings read them.
    /// </summary>
    public class ValidationTests
    {
        [Fact]
        public void DeviceConfigChecksMacAddressesAndDescription()
        {
            var config = new DeviceConfig();

            // Colon-separated, dash-separated in lower case, and unseparated forms are all
            // accepted.
            foreach (string mac in new[] { "00:1A:2B:3C:4D:5E", "00-1a-2b-3c-4d-5e", "001A2B3C4D5E" })
            {
                config.MacAddress = mac;
                Assert.Equal("", config["MacAddress"]);
            }
            // Five groups and a non-hex digit both fail.
            foreach (string mac in new[] { "00:1A:2B:3C:4D", "00:1A:2B:3C:4D:5G" })
            {
                config.MacAddress = mac;
                Assert.Equal("Invalid MAC Address", config["MacAddress"]);
            }

            // Korean syllables take two EUC-KR bytes each.
            config.Description = new string('가', 32);
            // 32 syllables make 64 bytes, which is the limit. 33 syllables make 66 bytes.
            Assert.Equal("", config["Description"]);
            config.Description = new string('가', 33);
            Assert.Equal("Max. 64 character", config["Description"]);
        }

        [Fact]
        public void DeviceConfigAddressesNeedFourParts()
        {
            var config = new DeviceConfig { IpAddress = "192.168.0.10", SubnetMask = "255.255.255.0", GatewayAddress = "192.168.0.1" };

            // The joined text stays empty only if all three properties pass.
            Assert.Equal("", config["IpAddress"] + config["SubnetMask"] + config["GatewayAddress"]);

            // Two parts instead of four, and each property gets its own message.
            config.IpAddress = config.SubnetMask = config.GatewayAddress = "10.1";
            Assert.Equal("Invalid Ip Address", config["IpAddress"]);
            Assert.Equal("Invalid Subnet Mask", config["SubnetMask"]);
            Assert.Equal("Invalid Gateway Address", config["GatewayAddress"]);
        }

        [Fact]
        public void GateConfigChecksPortsAndRanges()
        {
            var config = new DeviceConfig();
            GateConfig gate = config.Gate[0];
            // Gate 1 holds 503, so gate 0 can clash with it.
            config.Gate[1].TcpPort = "503";

            gate.TcpPort = "502";
            Assert.Equal("", gate["TcpPort"]);
            // Zero and a non-number both get the range message.
            foreach (string port in new[] { "0", "port" })
            {
                gate.TcpPort = port;
                Assert.Equal("(1 ~ 65535)", gate["TcpPort"]);
            }
            gate.TcpPort = "503";
            Assert.Equal("Duplicate port number", gate["TcpPort"]);

            gate.Timeout = "50";
            gate.TxDelay = "2000";
            // The bounds are inclusive: 50 and 2000 pass, and one past each upper bound fails
            // below.
            Assert.Equal("", gate["Timeout"] + gate["TxDelay"]);
            gate.Timeout = "10001";
            gate.TxDelay = "2001";
            Assert.Equal("(50 ~ 10000)", gate["Timeout"]);
            Assert.Equal("(0 ~ 2000)", gate["TxDelay"]);
        }
    }
}
