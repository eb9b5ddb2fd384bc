// Stand-in for the gateway device, which can't be had here. It is not the device: it answers the
// program's UDP commands on port 50070 from the state it holds, carries no Modbus traffic and has
// no serial side. Start: DeviceStandIn.exe [local address to listen on, default 0.0.0.0]
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MGConfig.Stubs
{
    public class DeviceStandIn : IDisposable
    {
        public class Gate
        {
            public byte TcpProtocol = 2, SerialProtocol, Baudrate = 3, Databits, Stopbits, Parity;
            public ushort TcpPort = 502, Timeout = 1000, TxDelay = 10;
        }

        public const int Port = 50070;
        // Description, serial number, MAC, DHCP, three addresses, 40 reserved, two gates of 52 bytes.
        const int RECORD_LENGTH = 64 + 32 + 6 + 1 + 12 + 40 + 2 * 52;
        static readonly Encoding EucKr = Encoding.GetEncoding("euc-kr");

        public byte Model = 2;
        public ushort Version = 0x0105;
        public string Description = "시험용 게이트웨이";
        public string SerialNumber = "SN-0001";
        public byte[] Mac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
        public bool Dhcp;
        public IPAddress IpAddress = IPAddress.Loopback, SubnetMask = IPAddress.Parse("255.0.0.0"), Gateway = IPAddress.Loopback;
        public Gate[] Gates = { new Gate(), new Gate { TcpPort = 503 } };
        public MemoryStream Firmware = new MemoryStream();
        public int Resets;

        UdpClient udp;
        readonly Stopwatch life = Stopwatch.StartNew();

        static void Main(string[] args)
        {
            var device = new DeviceStandIn();
            device.Start(args.Length > 0 ? args[0] : "0.0.0.0");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string localAddress)
        {
            udp = new UdpClient();
            // Several stand-ins may share the port, so that each hears one broadcast.
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Parse(localAddress), Port));
            Console.WriteLine($"device stand-in {SerialNumber} listening on {localAddress}:{Port}");
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            udp.Close();
        }

        void Serve()
        {
            IPEndPoint peer = null;

            while (true)
            {
                byte[] frame;
                try
                {
                    frame = udp.Receive(ref peer);
                }
                catch
                {
                    return;
                }

                byte[] payload = Unframe(frame);
                if (payload == null)
                    continue;

                Console.WriteLine($"{SerialNumber}: command 0x{payload[0]:X02} from {peer}");
                byte[] reply = Handle(payload);
                if (reply != null)
                    udp.Send(Frame(reply), reply.Length + 6, peer);
            }
        }

        /// <summary>
        /// 55, 133, 16-bit little-endian length, payload, 8-bit sum of the payload, 202; null for a
        /// frame that breaks any of it.
        /// </summary>
        static byte[] Unframe(byte[] frame)
        {
            if (frame.Length < 6 || frame[0] != 55 || frame[1] != 133)
                return null;

            int length = frame[2] | (frame[3] << 8);
            if (length == 0 || frame.Length < length + 6)
                return null;

            byte[] payload = frame.Skip(4).Take(length).ToArray();
            if (frame[4 + length] != (byte)payload.Sum(b => b) || frame[5 + length] != 202)
                return null;

            return payload;
        }

        static byte[] Frame(byte[] payload)
        {
            return new byte[] { 55, 133, (byte)payload.Length, (byte)(payload.Length >> 8) }
                .Concat(payload)
                .Concat(new byte[] { (byte)payload.Sum(b => b), 202 })
                .ToArray();
        }

        byte[] Handle(byte[] payload)
        {
            var reply = new MemoryStream();
            var w = new BinaryWriter(reply);
            var r = new BinaryReader(new MemoryStream(payload, 1, payload.Length - 1));
            w.Write(payload[0]);

            switch (payload[0])
            {
                case 0x10:
                    w.Write(Model);
                    w.Write(Version);
                    WriteRecord(w);
                    break;
                case 0x13:
                    r.ReadUInt32();
                    bool whole = payload.Length - 5 == RECORD_LENGTH;
                    if (whole)
                        ReadRecord(r);
                    w.Write(whole ? (byte)0 : (byte)1);
                    break;
                case 0x20:
                    WriteStatus(w);
                    break;
                case 0x30:
                    w.Write(StoreChunk(r.ReadUInt16(), r.ReadBytes(r.ReadUInt16())));
                    break;
                case 0x31:
                    bool same = r.ReadUInt32() == Firmware.Length && r.ReadUInt16() == (ushort)Firmware.ToArray().Sum(b => b);
                    w.Write(same ? (byte)0 : (byte)1);
                    break;
                case 0x05:
                    Resets++;
                    return null;
                default:
                    return null;
            }

            return reply.ToArray();
        }

        /// <summary>
        /// The record after model and version, as the program's get and set config commands lay
        /// it out: text in fixed EUC-KR fields, numbers little-endian, addresses least significant
        /// byte first.
        /// </summary>
        void WriteRecord(BinaryWriter w)
        {
            w.Write(TextField(Description, 64));
            w.Write(TextField(SerialNumber, 32));
            w.Write(Mac);
            w.Write(Dhcp);
            foreach (IPAddress address in new[] { IpAddress, SubnetMask, Gateway })
                w.Write(address.GetAddressBytes().Reverse().ToArray());
            w.Write(new byte[40]);

            foreach (Gate g in Gates)
            {
                w.Write(g.TcpProtocol);
                w.Write(g.TcpPort);
                w.Write(new[] { g.SerialProtocol, g.Baudrate, g.Databits, g.Stopbits, g.Parity });
                w.Write(g.Timeout);
                w.Write(g.TxDelay);
                w.Write(new byte[40]);
            }
        }

        /// <summary>
        /// Serial number and MAC are not sent, so they stay as they are.
        /// </summary>
        void ReadRecord(BinaryReader r)
        {
            Description = EucKr.GetString(r.ReadBytes(64)).TrimEnd('\0');
            r.ReadBytes(32 + 6);
            Dhcp = r.ReadByte() != 0;
            IpAddress = new IPAddress(r.ReadBytes(4).Reverse().ToArray());
            SubnetMask = new IPAddress(r.ReadBytes(4).Reverse().ToArray());
            Gateway = new IPAddress(r.ReadBytes(4).Reverse().ToArray());
            r.ReadBytes(40);

            foreach (Gate g in Gates)
            {
                g.TcpProtocol = r.ReadByte();
                g.TcpPort = r.ReadUInt16();
                g.SerialProtocol = r.ReadByte();
                g.Baudrate = r.ReadByte();
                g.Databits = r.ReadByte();
                g.Stopbits = r.ReadByte();
                g.Parity = r.ReadByte();
                g.Timeout = r.ReadUInt16();
                g.TxDelay = r.ReadUInt16();
                r.ReadBytes(40);
            }
        }

        /// <summary>
        /// Numbers and addresses big-endian. With no Modbus traffic, the 16 TCP slots are not
        /// connected and every counter is zero.
        /// </summary>
        void WriteStatus(BinaryWriter w)
        {
            w.Write(BitConverter.GetBytes((uint)life.Elapsed.TotalSeconds).Reverse().ToArray());
            w.Write(Model == 1 ? (byte)1 : (byte)2);
            w.Write(Mac);
            w.Write(Dhcp);
            foreach (IPAddress address in new[] { IpAddress, SubnetMask, Gateway })
                w.Write(address.GetAddressBytes());
            w.Write(new byte[20]);
            w.Write(new byte[16 * 23 + 2 * 16]);
        }

        /// <summary>
        /// Keeps the chunk at index * 512; only the next chunk or the last one resent is taken.
        /// </summary>
        byte StoreChunk(ushort index, byte[] data)
        {
            long chunks = (Firmware.Length + 511) / 512;
            if (index != chunks && index != chunks - 1)
                return 1;

            Firmware.SetLength(index * 512);
            Firmware.Position = index * 512;
            Firmware.Write(data, 0, data.Length);
            return 0;
        }

        static byte[] TextField(string text, int size)
        {
            byte[] field = new byte[size];
            byte[] bytes = EucKr.GetBytes(text);
            Array.Copy(bytes, field, Math.Min(bytes.Length, size));
            return field;
        }
    }
}
