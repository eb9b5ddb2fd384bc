/*
 * Enumerations shared by the configuration code. The gate settings are written and read as single
 * bytes whose values follow declaration order from zero, so reordering members changes what goes
 * to the device.
 */
namespace MGConfig.Data
{
    public enum CommResult
    {
        Success,
        FailedOpen,
        NotResponse,
        InvalidResponse,
        FailedDownload,
        InvalidConfigureData,
        FailedSendFirm,
        FailedUpdateFirm,
    }

    public enum InterfaceType
    {
        Serial,
        IP,
        BroadCast
    }

    public enum ModbusType
    {
        Rtu,
        Ascii,
        Tcp
    }

    public enum SerialBaudrate
    {
        BPS_1200, BPS_2400, BPS_4800, BPS_9600, BPS_19200, BPS_38400, BPS_57600, BPS_115200
    }

    public enum SerialDatabits
    {
        Databits_8, Databits_9
    }

    public enum SerialParity
    {
        Parity_None, Parity_Even, Parity_Odd
    }

    public enum SerialStopbits
    {
        Stopbits_1, Stopbits_2
    }
}
