/*
 * Decodes a device status reply into plain public fields: uptime, gate number, MAC address and
 * network settings, then counters for 16 TCP connections and 2 serial ports. Parse reads in order
 * from offset 0 through the Functions helpers. It builds addresses from 32-bit values with the top
 * byte first. On any exception, such as a reply that is too short, it returns false and keeps the
 * fields already filled.
 */
using System;
using System.Linq;
using MGConfig.Util;

namespace MGConfig.Data
{
    /// <summary>
    /// One TCP connection slot as the device reports it; DeviceStatus.Parse fills it in place.
    /// </summary>
    public class TcpStatus
    {
        public bool connected;
        public string peer_ip_address;
        public UInt16 peer_port;
        public UInt32 tx_bytes, rx_bytes, tx_frames, rx_frames;
    }

    public class SerialStatus
    {
        public UInt32 tx_bytes, rx_bytes, tx_frames, rx_frames;
    }

    public class DeviceStatus
    {
        private const int TCP_PORT_MAX = 16;
        private const int SERIAL_PORT_MAX = 2;

        public string life_time;
        public int gate_number;
        public string mac_address;
        public bool dhcp_enable;
        public string ip_address;
        public string subnet_mask;
        public string gateway_address;
        public TcpStatus[] tcp_status;
        public SerialStatus[] serial_status;

        public DeviceStatus()
        {
            // All 16 TCP slots and 2 serial slots are created up front, so Parse can fill them
            // without null checks.
            tcp_status = new TcpStatus[TCP_PORT_MAX];
            for (int i = 0; i < TCP_PORT_MAX; i++)
                tcp_status[i] = new TcpStatus();

            serial_status = new SerialStatus[SERIAL_PORT_MAX];
            for (int i = 0; i < SERIAL_PORT_MAX; i++)
                serial_status[i] = new SerialStatus();
        }

        public bool Parse(byte[] data)
        {
            int offset = 0;

            Func<UInt32, string> addrToIp = (UInt32 addr) =>
            {
                return string.Format("{0}.{1}.{2}.{3}", (byte)(addr >> 24), (byte)(addr >> 16), (byte)(addr >> 8), (byte)addr);
            };

            try
            {
                UInt32 life = Functions.GetUInt32(data, ref offset);
                // The counter holds seconds: 90061 is shown as "1.01:01:01".
                life_time = TimeSpan.FromSeconds(life).ToString();
                gate_number = data[offset++];
                mac_address = String.Join(":", data.Skip(offset).Take(6).Select(v => v.ToString("X02")));
                offset += 6;
                dhcp_enable = data[offset++] != 0;

                UInt32 ip = Functions.GetUInt32(data, ref offset);
                ip_address = addrToIp(ip);
                UInt32 mask = Functions.GetUInt32(data, ref offset);
                subnet_mask = addrToIp(mask);
                UInt32 gw = Functions.GetUInt32(data, ref offset);
                gateway_address = addrToIp(gw);

                // Skips 20 bytes between the gateway address and the first TCP entry.
                offset += 20;

                for (int i = 0; i < TCP_PORT_MAX; i++)
                {
                    // Each TCP entry holds, in order, a connected flag, the peer address, the peer
                    // port, and tx bytes, rx bytes, tx frames and rx frames.
                    tcp_status[i].connected = data[offset++] != 0;
                    UInt32 addr = Functions.GetUInt32(data, ref offset);
                    tcp_status[i].peer_ip_address = addrToIp(addr);
                    tcp_status[i].peer_port = Functions.GetUInt16(data, ref offset);
                    tcp_status[i].tx_bytes = Functions.GetUInt32(data, ref offset);
                    tcp_status[i].rx_bytes = Functions.GetUInt32(data, ref offset);
                    tcp_status[i].tx_frames = Functions.GetUInt32(data, ref offset);
                    tcp_status[i].rx_frames = Functions.GetUInt32(data, ref offset);
                }

                // The serial counters follow all 16 TCP entries, in the same tx and rx order.
                for (int i = 0; i < SERIAL_PORT_MAX; i++)
                {
                    serial_status[i].tx_bytes = Functions.GetUInt32(data, ref offset);
                    serial_status[i].rx_bytes = Functions.GetUInt32(data, ref offset);
                    serial_status[i].tx_frames = Functions.GetUInt32(data, ref offset);
                    serial_status[i].rx_frames = Functions.GetUInt32(data, ref offset);
                }

                return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
