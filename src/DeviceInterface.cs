/*
 * Talks to a device over an IComm link by wrapping each command in a framed packet and reading
 * back framed replies. Every public operation opens the link, sends one or more packets through
 * SendPacket, usually waits for a reply through WaitPacket, and closes the link before returning a
 * CommResult. A packet is STX1, STX2, a two-byte little-endian payload length, the payload, an
 * 8-bit additive checksum and ETX. The first payload byte is a command code, and the device's
 * reply echoes it. Firmware goes out in 512-byte chunks, followed by a closing packet with the
 * image's total length and checksum.
 */
using MGConfig.Comm;
using MGConfig.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MGConfig
{
    public class DeviceInterface
    {
        /// <summary>
        /// Frame start and end markers that WaitPacket looks for when it resyncs on a byte stream.
        /// </summary>
        const byte STX1 = 55;
        const byte STX2 = 133;
        const byte ETX = 202;

        /// <summary>
        /// Command codes are the first payload byte. Replies are accepted only when their first
        /// byte matches the code that was sent.
        /// </summary>
        const byte CMD_DEVICE_RESET = 0x05;
        const byte CMD_GET_CONFIG = 0x10;
        const byte CMD_SET_CONFIG = 0x13;
        const byte CMD_GET_STATUS = 0x20;

        const byte CMD_SEND_FIRM = 0x30;
        const byte CMD_FIN_FIRM = 0x31;

        /// <summary>
        /// Total window in milliseconds during which Search keeps collecting replies to one
        /// broadcast request.
        /// </summary>
        const int BROADCAST_SEARCH_TIME = 3000;

        public DeviceInterface()
        {
        }

        /// <summary>
        /// Sends the one-byte reset command and closes the link without waiting for a reply, so
        /// Success only means the link opened.
        /// </summary>
        public async Task<CommResult> DeviceReset(IComm comm)
        {
            byte[] tx_data = new byte[2048];
            tx_data[0] = CMD_DEVICE_RESET;

            if (!comm.Open())
            {
                return CommResult.FailedOpen;
            }

            await SendPacket(comm, tx_data, 1);

            comm.Close();

            return CommResult.Success;
        }

        /// <summary>
        /// Clears config_list before opening, so the list ends up empty if the open fails. One
        /// request is sent, then replies are gathered until the window expires.
        /// </summary>
        public async Task<CommResult> Search(IComm comm, ObservableCollection<DeviceConfig> config_list, bool multi_search)
        {
            byte[] tx_data = new byte[2048];
            byte[] rx_data = new byte[2048];

            config_list.Clear();

            tx_data[0] = CMD_GET_CONFIG;

            if (!comm.Open())
            {
                return CommResult.FailedOpen;
            }

            await SendPacket(comm, tx_data, 1);

            Stopwatch sw = new Stopwatch();
            sw.Restart();

            do
            {
                // Each WaitPacket call can take about a second by itself. The window is only
                // checked after it returns, so the loop can overrun 3000 ms by one wait.
                if(await WaitPacket(comm, rx_data) != 0)
                {
                    if(rx_data[0] == CMD_GET_CONFIG)
                    {
                        DeviceConfig config = new DeviceConfig();

                        if(config.Parse(rx_data, 1))
                        {
                            // RecentPeerAddress is read right after this packet arrives, so it
                            // tags this config with the address of the peer that just replied.
                            config.SearchActualAddress = comm.RecentPeerAddress;

                            config_list.Add(config);

                            // In single mode the loop stops at the first reply that parses.
                            // Replies that fail to parse or carry other commands are skipped, and
                            // waiting continues.
                            if (!multi_search)
                                break;
                        }
                    }
                }

            } while (sw.ElapsedMilliseconds <= BROADCAST_SEARCH_TIME);

            sw.Stop();

            comm.Close();
            return CommResult.Success;
        }

        /// <summary>
        /// The payload is the command byte, a 4-byte index that is always 0 here, then the
        /// serialized config. A config of 100 bytes therefore gives a 105-byte payload.
        /// </summary>
        public async Task<CommResult> Download(IComm comm, DeviceConfig config)
        {
            byte[] tx_data = new byte[2048];
            byte[] rx_data = new byte[2048];

            int cnt = 0;

            uint index = 0;

            byte[] temp_buf = config.ToByte();

            if (temp_buf == null)
            {
                return CommResult.InvalidConfigureData;
            }

            tx_data[cnt++] = CMD_SET_CONFIG;
            // BitConverter writes the index in the machine's byte order.
            BitConverter.GetBytes(index).CopyTo(tx_data, cnt); cnt += sizeof(uint);

            for (int i = 0; i < temp_buf.Length; i++)
            {
                tx_data[cnt++] = temp_buf[i];
            }

            if (!comm.Open())
            {
                return CommResult.FailedOpen;
            }

            await SendPacket(comm, tx_data, cnt);

            int rx_cnt = await WaitPacket(comm, rx_data);

            comm.Close();

            if (rx_cnt == 0)
            {
                return CommResult.NotResponse;
            }

            if (rx_data[0] != CMD_SET_CONFIG)
            {
                return CommResult.InvalidResponse;
            }

            // Byte 1 of the reply is a status code, and anything other than 0 is reported as a
            // failed download.
            if (rx_data[1] != 0)
            {
                Console.WriteLine($"failed download : 0x{rx_data[1]:X02}");
                return CommResult.FailedDownload;
            }

            return CommResult.Success;
        }

        /// <summary>
        /// On success, the reply's payload minus its echoed command byte is handed to status.Parse.
        /// A 9-byte reply gives Parse 8 bytes.
        /// </summary>
        public async Task<CommResult> GetStatus(IComm comm, DeviceStatus status)
        {
            byte[] tx_data = new byte[2048];
            byte[] rx_data = new byte[2048];

            int tx_cnt = 0;

            tx_data[tx_cnt++] = CMD_GET_STATUS;

            if (!comm.Open())
            {
                return CommResult.FailedOpen;
            }

            await SendPacket(comm, tx_data, tx_cnt);

            int rx_cnt = await WaitPacket(comm, rx_data);

            comm.Close();

            if (rx_cnt == 0)
            {
                return CommResult.NotResponse;
            }

            if (rx_data[0] != CMD_GET_STATUS)
            {
                return CommResult.InvalidResponse;
            }

            byte[] data = rx_data.Skip(1).Take(rx_cnt - 1).ToArray();

            if (!status.Parse(data))
            {
                return CommResult.InvalidResponse;
            }

            return CommResult.Success;
        }

        /// <summary>
        /// Splits the image into 512-byte chunks, each sent with its 16-bit chunk index and size
        /// after the command byte. For 1300 bytes, chunks 0 and 1 carry 512 bytes each, chunk 2
        /// carries 276, and at index 3 the remaining size is negative, so the loop ends with
        /// Success.
        /// </summary>
        public async Task<CommResult> SendFirmwareData(IComm comm, byte[] firm_data)
        {
            byte[] tx_data = new byte[2048];
            // Because this buffer holds only 16 bytes, WaitPacket drops any reply whose declared
            // length is larger.
            byte[] rx_data = new byte[16];

            ushort index = 0;
            ushort size;
            int tx_cnt;
            CommResult ret = CommResult.FailedSendFirm;

            if (!comm.Open())
            {
                return CommResult.FailedOpen;
            }

            while (true)
            {
                int remain_size = firm_data.Length - (index * 512);

                // An empty image reaches this check on the first pass and succeeds without sending
                // anything.
                if (remain_size <= 0)
                {
                    ret = CommResult.Success;
                    break;
                }

                size = (ushort)Math.Min(remain_size, 512);

                tx_cnt = 0;
                tx_data[tx_cnt++] = CMD_SEND_FIRM;
                BitConverter.GetBytes(index).CopyTo(tx_data, tx_cnt); tx_cnt += sizeof(ushort);
                BitConverter.GetBytes(size).CopyTo(tx_data, tx_cnt); tx_cnt += sizeof(ushort);
                Array.Copy(firm_data, index * 512, tx_data, tx_cnt, size); tx_cnt += size;

                // Each chunk gets up to three send-and-wait attempts. If all three fail, ret keeps
                // the reason from the last attempt, and the outer loop stops without sending later
                // chunks.
                for (int retry = 0; retry < 3; retry++)
                {
                    await SendPacket(comm, tx_data, tx_cnt);

                    int rx_cnt = await WaitPacket(comm, rx_data);

                    if (rx_cnt == 0)
                    {
                        ret = CommResult.NotResponse;
                        continue;
                    }
                    else if (rx_data[0] != CMD_SEND_FIRM)
                    {
                        ret = CommResult.InvalidResponse;
                        continue;
                    }
                    else if (rx_data[1] != 0)
                    {
                        ret = CommResult.FailedSendFirm;
                        continue;
                    }
                    
                    ret = CommResult.Success;
                    break;
                }

                if (ret != CommResult.Success)
                {
                    break;
                }

                index++;
            }

            comm.Close();

            return ret;
        }

        /// <summary>
        /// Sends a 7-byte payload made of the command byte, the image length as uint and a 16-bit
        /// sum of all image bytes. It retries up to three times in the same way as the chunk loop.
        /// </summary>
        public async Task<CommResult> FinishFirmwareUpdate(IComm comm, byte[] firm_data)
        {
            CommResult ret = CommResult.FailedUpdateFirm;
            byte[] tx_data = new byte[64];
            int tx_cnt = 0;
            byte[] rx_data = new byte[64];
            ushort cksum = 0;

            // The ushort sum wraps modulo 65536, so a 300-byte image of 0xFF bytes gives 76500 -
            // 65536 = 10964.
            for (int i = 0; i < firm_data.Length; i++)
            {
                cksum += firm_data[i];
            }

            tx_data[tx_cnt++] = CMD_FIN_FIRM;
            BitConverter.GetBytes((uint)firm_data.Length).CopyTo(tx_data, tx_cnt); tx_cnt += sizeof(uint);
            BitConverter.GetBytes(cksum).CopyTo(tx_data, tx_cnt); tx_cnt += sizeof(ushort);

            if (!comm.Open())
            {
                // A failed open is reported here as FailedUpdateFirm rather than FailedOpen.
                return CommResult.FailedUpdateFirm;
            }

            for (int retry = 0; retry < 3; retry++)
            {
                await SendPacket(comm, tx_data, tx_cnt);

                int rx_cnt = await WaitPacket(comm, rx_data);

                if (rx_cnt == 0)
                {
                    ret = CommResult.NotResponse;
                    continue;
                }
                else if (rx_data[0] != CMD_FIN_FIRM)
                {
                    ret = CommResult.InvalidResponse;
                    continue;
                }
                else if (rx_data[1] != 0)
                {
                    ret = CommResult.FailedUpdateFirm;
                    continue;
                }

                ret = CommResult.Success;
                break;
            }
            
            comm.Close();

            return ret;
        }

        /// <summary>
        /// Builds the frame in a local buffer and writes it in one call. The checksum is the byte
        /// sum of the payload modulo 256, so payload {0x10} becomes 55, 133, 1, 0, 0x10, 0x10, 202.
        /// </summary>
        private async Task SendPacket(IComm comm, byte[] data, int count)
        {
            byte[] tx_data = new byte[2048];
            int index = 0;
            byte cksum = 0;

            tx_data[index++] = STX1;
            tx_data[index++] = STX2;
            // The length goes out as a low byte followed by a high byte, which is the order
            // WaitPacket reassembles in steps 2 and 3.
            tx_data[index++] = (byte)count;
            tx_data[index++] = (byte)(count >> 8);

            for (int i = 0; i < count; i++)
            {
                tx_data[index++] = data[i];
                cksum += data[i];
            }

            tx_data[index++] = cksum;
            tx_data[index++] = ETX;


            await comm.WriteAsync(tx_data, index);
        }

        /// <summary>
        /// Reads chunks and feeds them byte by byte through a state machine: step 0 waits for STX1,
        /// 1 expects STX2, 2 and 3 take the length, 4 stores the payload into data, 5 compares the
        /// checksum, and 6 expects ETX. Any mismatch drops back to step 0 and the search for STX1
        /// starts again.
        /// </summary>
        private async Task<int> WaitPacket(IComm comm, byte[] data)
        {
            byte[] temp = new byte[1024];
            int step = 0;
            ushort required_data_length = 0;
            int data_length = 0;
            byte cksum = 0;
            Stopwatch sw = new Stopwatch();

            sw.Restart();

            while (true)
            {
                byte recv_byte;

                int len = await comm.ReadAsync(temp, temp.Length);

                // The one-second limit is only tested after a read returns, and an empty read ends
                // the wait at once. Both cases return 0, which callers treat as no response.
                if (len == 0 || sw.ElapsedMilliseconds >= 1000)
                    break;

                Console.WriteLine($"rx : {len}");

                for (int i = 0; i < len; i++)
                {
                    recv_byte = temp[i];

                    if (step == 0 && recv_byte == STX1)
                    {
                        data_length = 0;
                        cksum = 0;
                        step++;
                    }
                    else if (step == 1)
                    {
                        // A byte that is not STX2 resets the state without being re-examined, so
                        // an STX1 arriving here is not taken as a new start.
                        if (recv_byte == STX2)
                            step++;
                        else
                            step = 0;
                    }
                    else if (step == 2)
                    {
                        required_data_length = recv_byte;
                        step++;
                    }
                    else if (step == 3)
                    {
                        required_data_length |= (ushort)((recv_byte << 8) & 0xFF00);

                        // A zero length or a length larger than the caller's buffer rejects the
                        // frame, which keeps step 4 from writing past data.
                        if (required_data_length == 0 || required_data_length > data.Length)
                            step = 0;
                        else
                            step++;
                    }
                    else if (step == 4)
                    {
                        data[data_length++] = recv_byte;
                        cksum += recv_byte;

                        if (data_length == required_data_length)
                            step++;
                    }
                    else if (step == 5)
                    {
                        if (recv_byte == cksum)
                            step++;
                        else
                            step = 0;
                    }
                    else if (step == 6)
                    {
                        if (recv_byte == ETX)
                        {
                            // The payload length is returned from inside the loop, so any bytes
                            // after ETX in the same read are dropped.
                            return data_length;
                        }
                        else
                            step = 0;
                    }
                }
            }

            sw.Stop();

            return 0;
        }
    }
}
