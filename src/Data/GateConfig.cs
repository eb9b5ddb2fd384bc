/*
 * Holds one gate's settings and validates its numeric text fields for data binding. It keeps a
 * reference to the owning DeviceConfig so a TCP port can be checked against the other gate.
 * Numbers stay as text until DeviceConfig.ToByte parses them, so the validators see exactly what
 * was entered. Timeout must be 50 to 10000 and TxDelay 0 to 2000; properties without a check
 * return no error.
 */
using System;
using System.ComponentModel;
using MGConfig.Util;

namespace MGConfig.Data
{
    public class GateConfig : IDataErrorInfo
    {
        private DeviceConfig _parent;

        public ModbusType TcpProtocol { get; set; }
        public string TcpPort { get; set; }
        public ModbusType SerialProtocol { get; set; }
        public SerialBaudrate Baudrate { get; set; }
        public SerialDatabits Databits { get; set; }
        public SerialStopbits Stopbits { get; set; }
        public SerialParity Parity { get; set; }
        public string Timeout { get; set; }
        public string TxDelay { get; set; }

        private const int MIN_TIMEOUT = 50;
        private const int MAX_TIMEOUT = 10000;

        private const int MIN_TX_DELAY = 0;
        private const int MAX_TX_DELAY = 2000;


        public string Error { get { return ""; } }
        public string this[string columnName] { get { return Validate(columnName); } }
        string Validate(string propertyName)
        {
            string result = string.Empty;

            if (propertyName == "TcpPort")
            {
                try
                {
                    // Zero fails here, and text that is not a number or exceeds 65535 throws
                    // inside Parse; all of these lead to the range message.
                    if (ushort.Parse(TcpPort) < 1)
                        throw new Exception();

                    if (result == string.Empty)
                    {
                        // Any other gate with the same numeric port produces the duplicate
                        // message; a gate whose port text does not parse is ignored.
                        foreach (GateConfig g in _parent.Gate)
                        {
                            // Compares the numbers, so "502" and "0502" are seen as duplicates.
                            if (g != this && ushort.TryParse(g.TcpPort, out ushort other) && other == ushort.Parse(TcpPort))
                                result = "Duplicate port number";
                        }
                    }
                }
                catch
                {
                    result = "(1 ~ 65535)";
                }
            }
            else if (propertyName == "Timeout")
            {
                try
                {
                    // Parsing as UInt16 also rejects negatives and values above 65535, for example
                    // "-5" or "70000", with the same range message.
                    UInt16 v = UInt16.Parse(Timeout);
                    if (v < MIN_TIMEOUT || v > MAX_TIMEOUT)
                        throw new Exception();
                }
                catch
                {
                    result = string.Format("({0} ~ {1})", MIN_TIMEOUT, MAX_TIMEOUT);
                }
            }
            else if (propertyName == "TxDelay")
            {
                try
                {
                    UInt16 v = UInt16.Parse(TxDelay);
                    if (v < MIN_TX_DELAY || v > MAX_TX_DELAY)
                        throw new Exception();
                }
                catch
                {
                    result = string.Format("({0} ~ {1})", MIN_TX_DELAY, MAX_TX_DELAY);
                }
            }

            return result;
        }

        public GateConfig(DeviceConfig parent)
        {
            _parent = parent;
        }
    }
}
