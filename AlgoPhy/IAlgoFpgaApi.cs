/*
 * Declares the contract that test code uses to drive a DUT's FPGA. It covers the address,
 * write-control and reset pins, the Microblaze core's reset and memory, a UART and the supply
 * voltages, plus the enums those calls take.
 */
namespace AlgoPhy
{
    public enum VoltageLevels
    {
        V33,
        V18
    }

    public enum MBControlE
    {
        Reset,
    }

    public enum UART_DATA_FORMAT
    {
        UART_8N1 = (0x03),
        UART_8N2 = (0x07),
        UART_EVEN_PARITY = (0x18),
        UART_ODD_PARITY = (0x08)
    }

    public interface IAlgoFpgaApi
    {
        //I2C Address API
        void SetAddressLines(byte slaveAddress);

        //Generic pin API
        void SetPin(string pinName, bool pinValue);
        void SetWriteControl(bool writeControl);
        void SetReset(bool resetValue);

        //Microblaze Control API
        void MBControl(MBControlE control, bool enable);
        void MBWriteMemory(uint value, uint address);
        /// <summary>
        /// No default is declared for bDebugLog here, so callers going through this interface must
        /// pass it even where an implementation gives one. C# takes optional defaults from the
        /// static type of the call.
        /// </summary>
        void MBWriteMemory(byte[] buffer, uint startAddress, bool bDebugLog);
        void MBWriteMemory(byte[] buffer, uint startAddress, uint areaSize);
        uint MBReadMemory(uint address, bool bDebugLog = false);
        byte[] MBReadMemory(uint startAddress, uint numBytes);

        // UART API
        void UART_Setup(int baudRate, uint dataFormat = (uint)UART_DATA_FORMAT.UART_8N1);
        void UART_Write(byte[] data, int length);
        int UART_Read(byte[] data, int length);
        int UART_Read(byte[] data, int length, long timeoutMs);
        int UART_Read(byte[] data, int length, long timeoutMs, bool delay);

        // Power and voltage API
        void VccPowerUp(float vccVoltage);
        void VioPowerUp(float vioVoltage);

        void VccPowerDown();
        void VioPowerDown();

    }
}
