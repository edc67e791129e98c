/*
 * Defines the byte constants and enums that the R7FS UART command code builds frames from and
 * checks replies against: frame markers, the status frame size, field offsets inside an area
 * record, device status codes, command codes, area indices and the selectable baud rates.
 */
using System.ComponentModel;
using AlbeRo.Logger;

namespace AlgoRtcR7Fs
{
    public static class PacketConstants
    {
        /// <summary>
        /// SOH opens command frames sent by the host, while SOD opens data packets,
        /// acknowledgements and the status frames the device returns.
        /// </summary>
        public const byte SOH = 0x01;
        public const byte SOD = 0x81;
        public const byte ETX = 0x03;

        /// <summary>
        /// A status frame has seven bytes: SOD, length high, length low, command code, status,
        /// checksum and ETX.
        /// </summary>
        public const byte STATUS_FRAME_LENGTH = 7;
    }

    public static class AreaConstants
    {
        /// <summary>
        /// Byte offsets inside the 17-byte record that RequestAreaInformation copies for one area;
        /// each marks the first of four big-endian bytes that R7FSParameters.GetAreaParameter joins
        /// into a 32-bit value.
        /// </summary>
        public const byte SAD_OFFSET = 1;
        public const byte EAD_OFFSET = 5;
        public const byte EAU_OFFSET = 9;
        public const byte WAU_OFFSET = 13;
    }

    /// <summary>
    /// These values are matched against byte 4 of a status frame when an error is logged or a write
    /// fails.
    /// </summary>
    public enum R7FSxStatusCode : byte
    {
        STATUS_OK = 0x00,
        STATUS_INIT_ERROR = 0x10,
        STATUS_BOOTCODE_ERROR = 0x11,

        STATUS_UNSUPPORTED_CMD_ERROR = 0xC0,
        STATUS_PACKET_ERROR = 0xC1,
        STATUS_CHECKSUM_ERROR = 0xC2,

        STATUS_FLOW_ERROR = 0xC3,
        STATUS_ADDRESS_ERROR = 0xD0,
        STATUS_BAUDRATE_MARGIN_ERROR = 0xD4,

        STATUS_PROTECTION_ERROR = 0xDA,
        STATUS_ID_ERROR = 0xDB,
        STATUS_SERIAL_PROGRAMMING_DISABLED_ERROR = 0xDC,

        STATUS_ERASE_ERROR = 0xE1,
        STATUS_WRITE_ERROR = 0xE2,

        STATUS_SEQUENCER_ERROR = 0xE7,
        STATUS_UNKNOWN_ERROR = 0xFF
    }

    public enum FlashCommand : byte
    {
        Inquiry = 0x00,
        Erase = 0x12,
        Write = 0x13,
        Read = 0x15,
        IdAuth = 0x30,
        BaudSet = 0x34,
        Signature = 0x3A,
        AreaInfo = 0x3B
    }

    /// <summary>
    /// The numeric values double as indices into R7FSParameters.AreaInfo.
    /// </summary>
    public enum AreaType : byte
    {
        UserCodeFlash = 0,
        UserDataFlash = 1,
        Config = 2,
    }
    /// <summary>
    /// Each value is the rate in bits per second; it is passed as an int to UART_Setup and sent
    /// big-endian in the BaudSet command.
    /// </summary>
    public enum BaudRates
    {
        [Description("9600 - Default Baud Rate")]
        Default9600 = 9600,
        [Description("19200 ")]
        At19200 = 19200,
        [Description("38400 ")]
        At38400 = 38400,
        [Description("57600 ")]
        At57600 = 57600,
        [Description("115200 ")]
        At115200 = 115200,
        [Description("230400 ")]
        At230400 = 230400,
        [Description("460800 ")]
        At460800 = 460800,
        [Description("921600 ")]
        At921600 = 921600,
        [Description("1000000 ")]
        At1000000 = 1000000,
        [Description("1500000 ")]
        At1500000 = 1500000,
        [Description("2000000 ")]
        At2000000 = 2000000,
        [Description("3000000 ")]
        At3000000 = 3000000,
        [Description("3500000 ")]
        At3500000 = 3500000,
        [Description("3750000 ")]
        At3750000 = 3750000,
    };
}
