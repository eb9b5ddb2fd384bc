/*
 * Holds one device's editable settings for data binding, raises property-change notifications and
 * validates text fields through IDataErrorInfo. Parse reads a device reply from a given offset and
 * fills the model, version, text fields, network addresses and both GateConfig blocks. ToByte
 * writes the editable subset back in the same order, without the model and version bytes, and
 * leaves zeros where the serial number and MAC address sit. Both methods store IP addresses
 * byte-reversed, write 16-bit numbers through BitConverter and skip 40 reserved bytes after the
 * network block and after each gate. Any exception makes Parse return false, keeping fields
 * already set, and makes ToByte return null.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using MGConfig.Util;

namespace MGConfig.Data
{
    public class DeviceConfig : INotifyPropertyChanged, IDataErrorInfo
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when a caller leaves
        /// it out.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool IsTwoGateModel { get; set; }
        public string SearchActualAddress { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// The limit counts bytes, not characters: Validate measures EUC-KR bytes, so a two-byte
        /// Korean character uses two of the 32.
        /// </summary>
        private const int MAX_SERIAL_NUMBER = 32;
        public string SerialNumber { get; set; }

        private const int MAX_DESCRIPTION = 64;
        public string Description { get; set; }
        public string MacAddress { get; set; }
        public bool DhcpEnabled { get; set; }
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string GatewayAddress { get; set; }

        public GateConfig[] Gate { get; set; }

        /// <summary>
        /// An empty Error means no object-level error; all checks run per property through the
        /// indexer.
        /// </summary>
        public string Error { get { return ""; } }
        public string this[string columnName] { get { return Validate(columnName); } }
        /// <summary>
        /// Returns an empty string when the value passes or the property has no check; a null
        /// address field throws inside its try and reports as invalid.
        /// </summary>
        string Validate(string propertyName)
        {
            string result = string.Empty;

            if (propertyName == "SerialNumber")
            {
                if (Functions.EucKrEncoding.GetByteCount(SerialNumber) > MAX_SERIAL_NUMBER)
                    result = string.Format("Max. {0} character", MAX_SERIAL_NUMBER);
            }
            else if (propertyName == "Description")
            {
                if (Functions.EucKrEncoding.GetByteCount(Description) > MAX_DESCRIPTION)
                    result = string.Format("Max. {0} character", MAX_DESCRIPTION);
            }
            else if (propertyName == "MacAddress")
            {
                try
                {
                    // Colons, dashes or no separators are accepted in any case:
                    // "aa-bb-cc-dd-ee-ff" becomes "AABBCCDDEEFF", 12 characters, which
                    // PhysicalAddress.Parse then checks as hex.
                    string mac = MacAddress.Replace(":", "").Replace("-", "").ToUpper();

                    if (mac.Length != 12)
                        throw new Exception();

                    PhysicalAddress.Parse(mac);
                }
                catch
                {
                    result = "Invalid MAC Address";
                }
            }
            else if (propertyName == "IpAddress")
            {
                try
                {
                    // The three-dot check rejects short forms that IPAddress.Parse accepts, such
                    // as "10.1", which it would read as 10.0.0.1.
                    if (IpAddress.Count(x => x == '.') != 3)
                        throw new Exception();

                    IPAddress.Parse(IpAddress);
                }
                catch
                {
                    result = "Invalid Ip Address";
                }
            }
            else if (propertyName == "SubnetMask")
            {
                try
                {
                    if (SubnetMask.Count(x => x == '.') != 3)
                        throw new Exception();

                    IPAddress.Parse(SubnetMask);
                }
                catch
                {
                    result = "Invalid Subnet Mask";
                }
            }
            else if (propertyName == "GatewayAddress")
            {
                try
                {
                    if (GatewayAddress.Count(x => x == '.') != 3)
                        throw new Exception();

                    IPAddress.Parse(GatewayAddress);
                }
                catch
                {
                    result = "Invalid Gateway Address";
                }
            }
            
            return result;
        }

        public DeviceConfig()
        {
            // Two gates are allocated even for the single-gate model, and Parse and ToByte both
            // loop over both of them.
            Gate = new GateConfig[2];
            for (int i = 0; i < Gate.Length; i++)
                Gate[i] = new GateConfig(this);
        }

        public bool Parse(byte[] data, int offset)
        {
            try
            {
                // The first byte selects the model; any value other than 1 or 2 rejects the reply
                // before anything else is read.
                byte model = data[offset++];
                if (model == 1) // MG-161
                {
                    Model = "MG-161";
                    IsTwoGateModel = false;
                }
                else if (model == 2) // MG-162
                {
                    Model = "MG-162";
                    IsTwoGateModel = true;
                }
                else
                    return false;

                UInt16 ver = BitConverter.ToUInt16(data, offset);
                // The high byte is the major version and the low byte the minor, both in hex:
                // 0x0112 gives "v1.12".
                Version = string.Format("v{0:X}.{1:X02}", (ver >> 8) & 0xFF, ver & 0xFF);
                offset += 2;

                Description = Functions.GetEucKr(data, ref offset, MAX_DESCRIPTION);
                SerialNumber = Functions.GetEucKr(data, ref offset, MAX_SERIAL_NUMBER);

                // Six bytes become colon-separated hex pairs: 00 1A 2B 3C 4D 5E gives
                // "00:1A:2B:3C:4D:5E".
                string mac = "";
                for (int i = 0; i < 6; i++)
                {
                    mac += string.Format("{0:X02}", data[offset++]);
                    if (i != 5) mac += ":";
                }
                MacAddress = mac;

                DhcpEnabled = data[offset++] != 0;

                // Address bytes are stored lowest octet first, so they are reversed: bytes 01 00
                // A8 C0 give 192.168.0.1.
                byte[] ip = data.Skip(offset).Take(4).Reverse().ToArray();
                IpAddress = new IPAddress(ip).ToString();
                offset += 4;

                byte[] mask = data.Skip(offset).Take(4).Reverse().ToArray();
                SubnetMask = new IPAddress(mask).ToString();
                offset += 4;

                byte[] gw = data.Skip(offset).Take(4).Reverse().ToArray();
                GatewayAddress = new IPAddress(gw).ToString();
                offset += 4;

                // Skips the 40 reserved bytes between the network block and the first gate.
                offset += 40;

                for (int i = 0; i < Gate.Length; i++)
                {
                    // Enum fields are raw byte casts, so an out-of-range byte becomes an unnamed
                    // enum value rather than an error.
                    Gate[i].TcpProtocol = (ModbusType)data[offset++];
                    Gate[i].TcpPort = BitConverter.ToUInt16(data, offset).ToString();
                    offset += 2;

                    Gate[i].SerialProtocol = (ModbusType)data[offset++];
                    Gate[i].Baudrate = (SerialBaudrate)data[offset++];
                    Gate[i].Databits = (SerialDatabits)data[offset++];
                    Gate[i].Stopbits = (SerialStopbits)data[offset++];
                    Gate[i].Parity = (SerialParity)data[offset++];
                    Gate[i].Timeout = BitConverter.ToUInt16(data, offset).ToString();
                    offset += 2;
                    Gate[i].TxDelay = BitConverter.ToUInt16(data, offset).ToString();
                    offset += 2;

                    // Each gate block is 12 data bytes plus 40 reserved.
                    offset += 40;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        public byte[] ToByte()
        {
            byte[] buffer = new byte[2048];
            int offset = 0;

            try
            {
                // With the buffer zeroed, every skipped field goes out as zeros: serial number,
                // MAC address and the reserved areas.
                Array.Clear(buffer, 0, buffer.Length);

                // The layout starts at the description, without the model byte and two version
                // bytes that Parse expects first.
                Functions.AddEucKr(buffer, ref offset, MAX_DESCRIPTION, Description);
                offset += MAX_SERIAL_NUMBER;
                offset += 6;
                buffer[offset++] = DhcpEnabled ? (byte)1 : (byte)0;
                // GetAddressBytes gives the highest octet first, and reversing it matches the
                // layout Parse reads; an unparsable address throws, so ToByte returns null.
                IPAddress.Parse(IpAddress).GetAddressBytes().Reverse().ToArray().CopyTo(buffer, offset);
                offset += 4;
                IPAddress.Parse(SubnetMask).GetAddressBytes().Reverse().ToArray().CopyTo(buffer, offset);
                offset += 4;
                IPAddress.Parse(GatewayAddress).GetAddressBytes().Reverse().ToArray().CopyTo(buffer, offset);
                offset += 4;
                offset += 40;

                for (int i = 0; i < Gate.Length; i++)
                {
                    buffer[offset++] = (byte)Gate[i].TcpProtocol;
                    // UInt16.Parse throws on empty text or on values outside 0 to 65535, which
                    // makes the whole result null.
                    BitConverter.GetBytes(UInt16.Parse(Gate[i].TcpPort)).CopyTo(buffer, offset);
                    offset += 2;

                    buffer[offset++] = (byte)Gate[i].SerialProtocol;
                    buffer[offset++] = (byte)Gate[i].Baudrate;
                    buffer[offset++] = (byte)Gate[i].Databits;
                    buffer[offset++] = (byte)Gate[i].Stopbits;
                    buffer[offset++] = (byte)Gate[i].Parity;
                    BitConverter.GetBytes(UInt16.Parse(Gate[i].Timeout)).CopyTo(buffer, offset);
                    offset += 2;
                    BitConverter.GetBytes(UInt16.Parse(Gate[i].TxDelay)).CopyTo(buffer, offset);
                    offset += 2;

                    offset += 40;
                }
            }
            catch
            {
                return null;
            }

            // Trims to the used length: 64+32+6+1+12+40 = 155, plus two gates of 52 bytes, gives
            // 259 bytes.
            return buffer.Take(offset).ToArray();
        }
    }
}
