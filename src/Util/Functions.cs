using System;
using System.Text;

namespace MGConfig.Util
{
    /// <summary>
    /// Byte helpers for the device's records: fixed-size EUC-KR text fields, big-endian numbers
    /// and the firmware CRC.
    /// </summary>
    public static class Functions
    {
        public static Encoding EucKrEncoding { get; } = Encoding.GetEncoding("euc-kr");

        /// <summary>
        /// Reads a fixed field of size bytes; the text ends at the first zero byte, and offset
        /// always advances by size.
        /// </summary>
        public static string GetEucKr(byte[] data, ref int offset, int size)
        {
            int length = Array.IndexOf(data, (byte)0, offset, size) - offset;
            if (length < 0)
                length = size;

            string text = EucKrEncoding.GetString(data, offset, length);
            offset += size;
            return text;
        }

        /// <summary>
        /// Writes text into a fixed field of size bytes, cut at size; the rest of the field is left
        /// as it is (zero in a cleared buffer).
        /// </summary>
        public static void AddEucKr(byte[] buffer, ref int offset, int size, string text)
        {
            byte[] bytes = EucKrEncoding.GetBytes(text);

            Array.Copy(bytes, 0, buffer, offset, Math.Min(bytes.Length, size));
            offset += size;
        }

        public static UInt32 GetUInt32(byte[] data, ref int offset)
        {
            UInt32 value = (UInt32)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]);
            offset += 4;
            return value;
        }

        public static UInt16 GetUInt16(byte[] data, ref int offset)
        {
            UInt16 value = (UInt16)((data[offset] << 8) | data[offset + 1]);
            offset += 2;
            return value;
        }

        /// <summary>
        /// CRC-16 as Modbus RTU computes it: initial 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        public static UInt16 CRC16(byte[] data)
        {
            UInt16 crc = 0xFFFF;

            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 1) != 0)
                        crc = (UInt16)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }

            return crc;
        }
    }
}
