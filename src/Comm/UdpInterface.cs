/*
 * Provides the IComm transport over UDP. Sends go to port 50070 at TargetAddress, and replies
 * arrive on a socket bound to BindingIpAddress. Open closes any earlier socket before binding a
 * new one and sets one-second send and receive timeouts. ReadAsync records each datagram's sender
 * in RecentPeerAddress, so a caller can tell which device answered. Flush does nothing because
 * datagrams leave no stream buffer to clear.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MGConfig.Comm
{
    public class UdpInterface : IComm
    {
        public string TargetAddress { get; set; }
        public string BindingIpAddress { get; set; }
        public string RecentPeerAddress { get; set; }

        UdpClient udp;

        readonly int CONFIG_PORT = 50070;

        public UdpInterface()
        {
        }

        public void Close()
        {
            if (udp != null)
            {
                udp.Close();
                udp = null;
            }
        }

        public void Flush()
        {
        }

        public bool Open()
        {
            try
            {
                Close();
                // Port 0 lets the operating system pick a free local port; an unparsable
                // BindingIpAddress throws, and Open then returns false.
                udp = new UdpClient(new IPEndPoint(IPAddress.Parse(BindingIpAddress), 0));
                udp.Client.ReceiveTimeout = 1000;
                udp.Client.SendTimeout = 1000;

                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> WriteAsync(byte[] buffer, int count)
        {
            try
            {
                await udp.SendAsync(buffer, count, TargetAddress, CONFIG_PORT);

                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<int> ReadAsync(byte[] buffer, int count)
        {
            int read_cnt = 0;
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(BindingIpAddress), CONFIG_PORT);

            await Task.Run(() =>
            {
                try
                {
                    byte[] v = udp.Receive(ref ep);
                    RecentPeerAddress = ep.Address.ToString();
                    // A datagram longer than count is cut short: a 300-byte datagram read with
                    // count 256 copies 256 bytes, and the remaining 44 are lost.
                    int read_length = Math.Min(count, v.Length);

                    Array.Copy(v, buffer, read_length);
                    read_cnt = read_length;
                }
                catch
                {
                    read_cnt = 0;
                }
            });

            return read_cnt;
        }
    }
}
