/*
 * Wraps a SerialPort at 115200 baud, 8 data bits, one stop bit and no parity as an IComm
 * transport, with TargetAddress naming the port. Open must run before Flush, WriteAsync and
 * ReadAsync, because they use the port it creates. Close releases the port and clears the field so
 * that Open can run again. Reads block on a worker task and return zero bytes after the one-second
 * timeout or on any error.
 */
using System.Threading.Tasks;
using System.IO.Ports;

namespace MGConfig.Comm
{
    public class SerialInterface : IComm
    {
        public string TargetAddress { get; set; }
        public string BindingIpAddress { get; set; }
        public string RecentPeerAddress { get; set; }

        SerialPort serial;
        const int SERIAL_BAUDRATE = 115200;

        public SerialInterface()
        {
            serial = null;
        }

        public bool Open()
        {
            try
            {
                serial = new SerialPort(TargetAddress, SERIAL_BAUDRATE);
                if (serial != null)
                {
                    serial.DataBits = 8;
                    serial.StopBits = StopBits.One;
                    serial.Parity = Parity.None;
                    serial.RtsEnable = false;

                    serial.Open();

                    // Timeouts are set after Open on the underlying stream, so a read with no
                    // incoming data fails after one second and ReadAsync returns 0.
                    serial.BaseStream.ReadTimeout = 1000;
                    serial.BaseStream.WriteTimeout = 1000;

                    return true;
                }
            }
            catch
            {
            }

            // Reached when construction or opening throws; closing here releases a port object
            // that was created but could not be opened.
            Close();
            return false;
        }

        public void Close()
        {
            if (serial != null)
            {
                serial.Close();
                serial = null;
            }
        }

        public void Flush()
        {
            serial.DiscardInBuffer();
            serial.DiscardOutBuffer();
        }

        public async Task<bool> WriteAsync(byte[] buffer, int count)
        {
            try
            {
                await serial.BaseStream.WriteAsync(buffer, 0, count);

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

            await Task.Run(() => 
            {
                try
                {
                    read_cnt = serial.BaseStream.Read(buffer, 0, count);
                    RecentPeerAddress = TargetAddress;
                }
                catch
                {
                }
            });

            return read_cnt;
        }
    }
}
