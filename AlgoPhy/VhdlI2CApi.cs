/*
 * Implements the FPGA access interface for one DUT through numbered registers of its hardware: a
 * control register, an address/data register pair into the Microblaze block RAM, and a set of UART
 * registers. Pin and power calls go through the hardware control object instead. The constructor
 * maps the registers, checks the UART scratch register and runs a block RAM write/read test. Only
 * after that does it store the DUT and control, so pin, power, UART and logging calls need a fully
 * constructed instance. UART setup and the core reset share control register 0, and each changes
 * it by read-modify-write. One stopwatch is shared by UART reads and debug-logged memory writes.
 */
using System;
using System.Text;
using System.Threading;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;
using ViperExceptions;
using System.Diagnostics;

namespace AlgoPhy
{
    /// <summary>
    /// Plain data holder with a fail flag, a numeric value, text and a byte payload; MbApiResponse
    /// below is the same without the payload.
    /// </summary>
    public class MbApiResponseData
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
        public byte[] ResponseData { get; set; }
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public uint ResponseValue { get; set; }
        public string ResponseString { get; set; }
    }


    public class VhdlI2CApi : IAlgoFpgaApi
    {
        /// <summary>
        /// Bit 0 of control register 0; MBControl clears it and sets it again when the core is to
        /// stay in reset.
        /// </summary>
        private enum MBCtrlBits
        {
            Reset = 1,
        }

        /// <summary>
        /// Byte span of block RAM covered by the constructor's test: 0x4000 bytes, walked as 4096
        /// 32-bit words.
        /// </summary>
        private enum MBMemoryBits
        {
            FullMemSize = 0x04000,
        }

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        //Microblaze Control and Memory
        private readonly IRegister _MBCCtrlReg0;

        /// <summary>
        /// The address register selects the word that the data register in register 2 then reads or
        /// writes.
        /// </summary>
        private readonly IRegister _BRAMAddr1;
        //Acess BRAM content on FPGA
        private readonly IRegister _BRAMData2;
        //Reg used for Dio test
        private readonly IRegister _slvReg3;
        private readonly IRegister _slvReg4;
        private readonly IRegister _slvReg5;

        // I2C FPGA register definitions
        private readonly IRegister _SwdCtrlReg6;

        private readonly IRegister _SwdStatusReg7;
        private readonly IRegister _SwdwriteDataReg8;
        private readonly IRegister _SwdreadDataReg9;
        // GPIO FPGA register
        private readonly IRegister _GPIO_inReg15; //GPIO_in = IN Data from Frontpanel, GPIO driven in FPGA
        private readonly IRegister _GPIO_triReg16; //GPIO_tri = Direction, bit=1: GPIO_out,  bit =0 disable output
        private readonly IRegister _GPIO_outReg17; //GPIO_out = Data to FPGA usually set to ff to drive EX connector  on frontpanel

        //HidActiv12Core UART registers
        private readonly IRegister _RegUartTHR;
        private readonly IRegister _RegUartIER;
        private readonly IRegister _RegUartFCR;
        private readonly IRegister _RegUartLCR;
        private readonly IRegister _RegUartMCR;
        private readonly IRegister _RegUartLSR;
        private readonly IRegister _RegUartMSR;
        private readonly IRegister _RegUartSCR;

        private readonly IHardwareControl _control;
        private readonly IDut _dut;
        private readonly Stopwatch _timer;

        /// <summary>
        /// Default timeout used by the two-argument UART_Read; the constructor sets it to 1000 ms.
        /// </summary>
        public int DmaTimeoutMs { get; set; }

        #region I2C and MB Controller Api
        /// <summary>
        /// Registers are fetched by fixed index. The scratch and block RAM checks run before _dut
        /// and _control are assigned, so they may only call members that don't touch those fields.
        /// A scratch mismatch throws ArgumentException and aborts construction, while a block RAM
        /// mismatch is only logged.
        /// </summary>
        public VhdlI2CApi(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData data)
        {
            _timer = new Stopwatch();

            //Microblaze Control and Memory
            _MBCCtrlReg0 = dutHardware.GetRegister(0);
            _BRAMAddr1 = dutHardware.GetRegister(1);
            //Acess BRAM content on FPGA
            _BRAMData2 = dutHardware.GetRegister(2);
            //Reg used for Dio test
            _slvReg3 = dutHardware.GetRegister(3);
            _slvReg4 = dutHardware.GetRegister(4);
            _slvReg5 = dutHardware.GetRegister(5);

            // I2C FPGA register definitions
            _SwdCtrlReg6 = dutHardware.GetRegister(6);
            _SwdStatusReg7 = dutHardware.GetRegister(7);
            _SwdwriteDataReg8 = dutHardware.GetRegister(8);
            _SwdreadDataReg9 = dutHardware.GetRegister(9);

            // GPIO FPGA register
            _GPIO_inReg15 = dutHardware.GetRegister(15); //GPIO_in = IN Data from Frontpanel, GPIO driven in FPGA
            _GPIO_triReg16 = dutHardware.GetRegister(16);   //GPIO_tri = Direction, bit=1: GPIO_out,  bit =0 disable output
            _GPIO_outReg17 = dutHardware.GetRegister(17); //GPIO_out = Data to FPGA usually set to ff to drive EX connector  on frontpanel
            Logger.Info(" *****  GPIO_inReg15 Address {0} ", _GPIO_inReg15);

            //hidActive12 UART registers
            _RegUartTHR = dutHardware.GetRegister(24);
            _RegUartIER = dutHardware.GetRegister(25);
            _RegUartFCR = dutHardware.GetRegister(26);
            _RegUartLCR = dutHardware.GetRegister(27);
            _RegUartMCR = dutHardware.GetRegister(28);
            _RegUartLSR = dutHardware.GetRegister(29);
            _RegUartMSR = dutHardware.GetRegister(30);
            _RegUartSCR = dutHardware.GetRegister(31);

            //Test UART Scratch pad register
            _RegUartSCR.Write(0x55);
            // Writing 0x55, 0xAA and 0 and reading each back puts every bit of the scratch
            // register in both states, and leaves it cleared.
            if (_RegUartSCR.Read() != 0x55)
                throw new ArgumentException("_RegUartSCR");
            _RegUartSCR.Write(0xAA);
            if (_RegUartSCR.Read() != 0xAA)
                throw new ArgumentException("_RegUartSCR");
            _RegUartSCR.Write(0x0);
            if (_RegUartSCR.Read() != 0x0)
                throw new ArgumentException("_RegUartSCR");
            Logger.Info(" *****  _RegUartSCR PASSED");

            //Test Micoblaze BRAM  
            var bufSize = (uint)MBMemoryBits.FullMemSize;
            var pattern = (uint)0x12345678;
           
            Logger.Info(" *****  VhdlI2CApi test BRAM ");
            // The stopwatch times the whole test. MBControl with enable true clears bit 0 of
            // control register 0 before memory is touched.
            _timer.Restart();
            //Reset Microblace
            MBControl(MBControlE.Reset, true);
            Logger.Info(" *****  VhdlI2CApi Reset FPGA ");
  
            //Fill BRAM buffer with pattern     
            for (uint n = 0; n < bufSize; n += 4)
            {
                 // Each word gets the next pattern value: address 0 holds 0x12345678, address 4
                 // holds 0x12345679, and so on up to address 0x3FFC holding 0x12346677.
                 MBWriteMemory(pattern++, n);
            }                        
            Logger.Info(" *****  VhdlI2CApi BRAM filled with pattern. ");

            //Read and verify
            pattern = 0x12345678;
            // The readback restarts the pattern and stops at the first mismatching word after
            // logging it. Construction continues either way, so a failed test shows only in the
            // log.
            for (uint n = 0; n < bufSize; n += 4)
            {
               var actual = MBReadMemory(n);
               if(actual != pattern)
               {
                   Logger.Info(" *****  BRAMTest FAILED at offset {0:X}: Expected {1:X} actual {2:X}", n, pattern, actual);
                   break;
               }
               pattern++;
            }
            Logger.Info("*****  VhdlI2CApi test BRAM took {0}ms", _timer.ElapsedMilliseconds);
            
            // **********************************************************

            _dut = dut;
            _control = control;
            DmaTimeoutMs = 1000;
            // A new stopwatch replaces the one that timed the block RAM test; UART_Read and
            // debug-logged MBWriteMemory use this one.
            _timer = new Stopwatch();
        }

        /// <summary>
        /// Bits 0, 1 and 2 of the address drive pins EX11, EX10 and EX9, and higher bits are
        /// ignored. A pin missing from the control's list is skipped. Example: address 5 sets EX11
        /// high, EX10 low and EX9 high.
        /// </summary>
        public void SetAddressLines(byte slaveAddress)
        {
            Console.WriteLine("DUT{0} - Set Address to {1}. ", _dut.Id, slaveAddress);
            var pinLevelH = (slaveAddress & 0x01) == 0x01;
            var addrPin = _control.PinResources.Find(x => x.PinName == "EX11");
            if (addrPin != null)
            {
                Console.WriteLine("DUT{0} - Set Address A0. ", _dut.Id);
                addrPin.SetPin(_dut, _control, pinLevelH);
            }
            pinLevelH = (slaveAddress & 0x02) == 0x02;
            addrPin = _control.PinResources.Find(x => x.PinName == "EX10");
            if (addrPin != null)
            {
                Console.WriteLine("DUT{0} - Set Address A1. ", _dut.Id);
                addrPin.SetPin(_dut, _control, pinLevelH);
            }
            pinLevelH = (slaveAddress & 0x04) == 0x04;
            addrPin = _control.PinResources.Find(x => x.PinName == "EX9");
            if (addrPin != null)
            {
                Console.WriteLine("DUT{0} - Set Address A2. ", _dut.Id);
                addrPin.SetPin(_dut, _control, pinLevelH);
            }

        }

        /// <summary>
        /// Looks the pin up by exact name in the control's pin list; an unknown name only prints a
        /// message and doesn't throw.
        /// </summary>
        public void SetPin(string pinName, bool pinValue)
        {
            var foundPin = _control.PinResources.Find(x => x.PinName == pinName);
            if (foundPin != null)
            {
                foundPin.SetPin(_dut, _control, pinValue);
            }
            else
            {
                Console.WriteLine("DUT{0} - Pin does not exist - Value:{1} can not be set.", _dut.Id, pinValue);
            }
        }

        /// <summary>
        /// Drives pin EX17. As with SetReset on EX5, a missing pin is reported on the console and
        /// otherwise ignored.
        /// </summary>
        public void SetWriteControl(bool writeControl)
        {
            var addrPin = _control.PinResources.Find(x => x.PinName == "EX17");
            if (addrPin != null)
            {
                addrPin.SetPin(_dut, _control, writeControl);
            }
            else
            {
                Console.WriteLine("DUT{0} - Write Control Pin is not defined - Value:{1} can not be set.", _dut.Id, writeControl);
            }
            
        }

        public void SetReset(bool resetValue)
        {
            var rstPin = _control.PinResources.Find(x => x.PinName == "EX5");
            if (rstPin != null)
            {
                rstPin.SetPin(_dut, _control, resetValue);
            }
            else
            {
                Console.WriteLine("DUT{0} - Reset Pin is not defined - Value:{1} can not be set.", _dut.Id, resetValue);
            }
            
        }
        // ########################### Microblaze  ##########################################

        public void MBControl(MBControlE control, bool enable)
        {
            // Read-modify-write keeps the other bits of control register 0, including the UART
            // correction in bits 24 to 31 and bit 1 pulsed by UART_Setup. Only Reset is acted on:
            // enable true leaves bit 0 clear, and false sets it.
            var ctrlVal = _MBCCtrlReg0.Read();
            if (control == MBControlE.Reset)
            {
                ctrlVal &= ~(uint)(MBCtrlBits.Reset); //clear reset

                //Keep in reset if not enabled
                if (!enable)
                    ctrlVal |= (uint)MBCtrlBits.Reset;
                _MBCCtrlReg0.Write(ctrlVal);
            }
        }
      
        /// <summary>
        /// The address must be written before the data, as every caller in this class does.
        /// </summary>
        public void MBWriteMemory(uint value, uint address)
        {
            _BRAMAddr1.Write(address);
            _BRAMData2.Write(value);
        }


        /// <summary>
        /// Rounds the byte count up to whole 32-bit words, so 6 bytes give 2 words and the array
        /// grows to 8 bytes with zero padding. Array.Resize only replaces the local reference, so
        /// the caller's array is unchanged. The start address is written once, then each word goes
        /// to the data register in turn, built by BitConverter from four bytes in the machine's
        /// byte order.
        /// </summary>
        public void MBWriteMemory(byte[] buffer, uint startAddress, bool bDebugLog=false)
        {
            var length =  buffer.Length / 4 + (buffer.Length % 4 == 0 ? 0 : 1);
            var bufferIndex = 0;
            
            if (buffer.Length % 4 != 0)
            {
                Array.Resize(ref buffer, length * 4);
            }
           
            if (bDebugLog)
                _timer.Restart();

            _BRAMAddr1.Write(startAddress);

            while (length-- > 0)
            {
                var writeValue = BitConverter.ToUInt32(buffer, bufferIndex);
                bufferIndex += 4;
                _BRAMData2.Write(writeValue);
            }
            
            // The logged byte count is the padded length, and the time comes from the shared
            // stopwatch restarted above; this line reads _dut.
            if (bDebugLog)
                Logger.Info("DUT{0} MBWriteMemory copy {1} bytes to 0x{2:X} in {3}ms in {4} ticks", _dut.Id, buffer.Length, startAddress, _timer.ElapsedMilliseconds, _timer.ElapsedTicks);
        }

        /// <summary>
        /// Writes the buffer, then fills the rest of the area with zero words. Example: 10 bytes
        /// into a 32-byte area give 3 data words and 5 zero words. If the buffer fills the area or
        /// more, the uint/int subtraction is done in long and gives zero or a negative count, so no
        /// padding is written.
        /// </summary>
        public void MBWriteMemory(byte[] buffer, uint startAddress, uint areaSize)
        {
            var length = buffer.Length / 4 + (buffer.Length % 4 == 0 ? 0 : 1);
            var fillEntries = (int)(areaSize / 4 - length);
            MBWriteMemory(buffer, startAddress);

            while (fillEntries-- > 0)
                _BRAMData2.Write(0x000);
        }

        /// <summary>
        /// Selects the address, then returns the 32-bit word from the data register; debug logging
        /// is off unless asked for.
        /// </summary>
        public uint MBReadMemory(uint address, bool bDebugLog=false)
        {
            _BRAMAddr1.Write(address);
            
            var buf = _BRAMData2.Read();
            if(bDebugLog)
               Logger.Info("MBReadMemory 0x{0:X}=0x{1:X}", address, buf);
            return buf;
        }

        /// <summary>
        /// Reads numBytes rounded up to whole words and rewrites the address for each word.
        /// Example: numBytes 6 reads the words at startAddress and startAddress+4 and returns 8
        /// bytes. A numBytes of 0 returns an empty array.
        /// </summary>
        public byte[] MBReadMemory(uint startAddress, uint numBytes)
        {
            var length = (int)numBytes / 4 + (numBytes % 4 == 0 ? 0 : 1);
            var buffer = new byte[length * 4];
            var bufferIndex = 0;
            
            while (length-- > 0)
            {
                 var data = MBReadMemory(startAddress);
                startAddress += 4;
                BitConverter.GetBytes(data).CopyTo(buffer, bufferIndex);
                bufferIndex+=4;
            }
            return buffer;
        }

      #endregion

        #region UART 

        /// <summary>
        /// LOBYTE and HIBYTE split the low 16 bits of a value: 650 (0x028A) gives 0x8A and 0x02,
        /// and UART_Setup writes these as the two divisor bytes.
        /// </summary>
        public byte LOBYTE(uint val)
        {
            return (byte) (val & 0x00FF);
        }

        public byte HIBYTE(uint val)
        {
            return (byte)((val >> 8) & 0x00Ff);
        }

        /// <summary>
        /// Pulses bit 1 of control register 0 and clears MCR before it checks baudRate, so a
        /// rejected rate still leaves both changes in place. From the 6.25 MHz base clock it then
        /// sets the divisor, a correction stored in the top byte of control register 0, the line
        /// format and the FIFO.
        /// </summary>
        public void UART_Setup(int baudRate, uint dataFormat)
        {
            Logger.Info(" *****  VhdlI2CApi UART_Setup DUT{0}  ", _dut.Id);
            // Hidden parameters
            const int UART_BASE_CLK = 6250000;

            float fDiv, fActBaud;

            // Disable UART
            uint ctrlVal = _MBCCtrlReg0.Read();
            ctrlVal |= 0x02;
            _MBCCtrlReg0.Write(ctrlVal);
            ctrlVal &= ~(uint)0x02; //clear reset 
            _MBCCtrlReg0.Write(ctrlVal);

            _RegUartMCR.Write(0x00);

            if (baudRate <= 0)
                throw new ArgumentException("baudRate<=0");
            if (baudRate > UART_BASE_CLK)
                throw new ArgumentException("baudRate>UART_BASE_CLK");

            // Derive Divisor
            fDiv = (UART_BASE_CLK / (float)baudRate) - 1;

            uint actDiv;

            // Divisors below 254 use the 3-bit mantissa mode, where DivB and DivTotal differ by
            // one when the doubled divisor is odd; their average gives half-step resolution.
            // Example at 115200 baud: fDiv ≈ 53.25, DivA 106, DivB and DivTotal both 53, actDiv
            // 0x3535, and fActBaud = 6250000 / 54 ≈ 115741.
            if (fDiv < 0xfe)
            {
                uint DivA, DivB, DivTotal;

                // Set 1/4 facter - 3 bit mantissa
                _RegUartMCR.Write(0x40);

                DivA = (uint)(fDiv * 2);
                DivB = DivA / 2;
                DivTotal = DivB + (uint)(DivA % 2);

                actDiv = LOBYTE(DivB) | ((uint)LOBYTE(DivTotal) << 8);
                fActBaud = UART_BASE_CLK / ((DivB + DivTotal) / (float)2 + 1);
            }
            else
            {
                // Set 1 to 1 facter - 8 bit mantissa
                actDiv = (uint)fDiv;

                // Larger divisors are truncated and capped at 0xFFFF, the most the two divisor
                // bytes hold. Example at 9600 baud: fDiv ≈ 650.04, actDiv 650, fActBaud = 6250000
                // / 651 ≈ 9600.6.
                if (actDiv > 0xffff)
                    actDiv = 0xffff;

                fActBaud = UART_BASE_CLK / ((float)actDiv + 1);
            }

            // Correction
            float fScale;
            uint Corr;
            uint RegVal;
            float fDeltaBaud;

            fScale = fActBaud / baudRate;

            // Both branches round the divisor down, so the achieved rate starts at or above the
            // target, and the correction lowers it by Corr/512, capped at 255. Continuing the
            // 115200 example: fScale ≈ 1.00469, Corr = round(2.39) = 2, the rate becomes ≈ 115289
            // and the logged error is ≈ +0.077%.
            Corr = (uint)Math.Round(512 * (1 - 1 / fScale));
            if (Corr > 0xff)
            {
                Corr = 0xff;
            }

            // In case of lower baudrate and mantissa would zero valid, otherwise oszillation.
            if (Corr == 0)
                fScale = 1;

            fActBaud *= (1 - ((float)Corr / 512));

            // Calculate error
            fDeltaBaud = (100 * (fActBaud - baudRate) / baudRate);

            Logger.Info("UARTInit: baudrate={0}Hz Error={1}{2:F5}%",
                         fActBaud,
                         fDeltaBaud < 0 ? ' ' : '+',
                         fDeltaBaud);

            // Write Corr
            RegVal = _MBCCtrlReg0.Read();
            // Only the top byte of control register 0 changes: Corr 2 puts 0x02 in bits 24 to 31
            // and leaves the reset bits as they were.
            RegVal &= 0x00ffffff;
            RegVal |= Corr << 24;
            _MBCCtrlReg0.Write(RegVal);
            
            // Setup
            _RegUartLCR.Write(128); // EnableDiv access
            // While divisor access is on, the THR and IER addresses take the low and high divisor
            // bytes; for 0x3535 both are 0x35.
            _RegUartTHR.Write(LOBYTE(actDiv));
            _RegUartIER.Write(HIBYTE(actDiv));
            _RegUartLCR.Write(0x00); // Access RBR/THR and IER
            _RegUartLCR.Write(128); // EnableDiv access
            _RegUartFCR.Write(0x20); // FIFO Mode
            _RegUartLCR.Write(0x00); // Access RBR/THR and IER

            // Set Data Format
            // Default : UART_8N1 /* 8 bits data, 1 stop bit, no parity */

            _RegUartLCR.Write(LOBYTE(dataFormat & 0x7f));

            // Clear FIFO and Reset Rx
            // Reset Tx and Interrupt Level 4
            _RegUartFCR.Write(0x7);
        }

        // 
        // Send packet using high speed interface UART2E
        //
        public void UART_Write(byte[] data,  int length)
        {
            uint n;
            bool bForce = true;
            // Check if transmitter is empty before writing data
            n = 0;

            // Polls LSR bit 0x20 before sending, and again after the last byte because bForce is
            // true, so the call returns only once the transmitter reports empty.
            while ((_RegUartLSR.Read() & 0x20) == 0) // Tx empty
            {
                n++;
            }

            // Write CharSel bytes
            n = 0;
            // Sends bytes 0 to length-1 of data to THR one at a time; a length beyond data.Length
            // throws on indexing.
            for( ; n < length; n++)
            {
                var c = data[n];
                _RegUartTHR.Write(c);
            }

            if (bForce)
            {
                n = 0;
                while ((_RegUartLSR.Read() & 0x20) == 0) // Tx empty
                {
                    n++;
                }
            }
        }

        /// <summary>
        /// Uses DmaTimeoutMs and yields the thread between polls.
        /// </summary>
        public int UART_Read(byte[] data, int length)
        {
            return UART_Read(data, length, DmaTimeoutMs, true);
        }

        public int UART_Read(byte[] data, int length, long timeoutMs)
        {
            return UART_Read(data, length, timeoutMs, true);
        }

        /// <summary>
        /// With a nonzero length, it throws first if length exceeds the buffer, then reads until
        /// length bytes arrive or timeoutMs passes. It returns the count, which can be below length
        /// on timeout. With length 0, it collects bytes until the buffer is full or the timeout
        /// ends. Bytes are taken while LSR bit 0x01 is set, and delay adds Thread.Sleep(0) between
        /// polls. The stopwatch restarted here is the one MBWriteMemory's debug timing also uses.
        /// </summary>
        public int UART_Read(byte[] data, int length, long timeoutMs, bool delay)
        {
            int n = 0;
            _timer.Restart();
            if (length != 0)
            {
                if (length > data.Length)
                {
                    throw new ViperException(ErrorCodes.Uart2EFail, $" Expected packet size ({length}) exceeds buffer size ({data.Length})!");
                }

                // Receive until the expected packet size is reached
                while (n < length)
                {
                    while ((_RegUartLSR.Read() & 0x01) != 0) // Rx ready
                    {
                        data[n++] = (byte)_RegUartTHR.Read();
                        if (n >= length)
                            break;
                    }

                    if (n < length)
                    {
                        // The timeout is only checked once the Rx-ready bit clears, so a read that
                        // keeps finding data runs until length without timing out.
                        if (_timer.ElapsedMilliseconds > timeoutMs)
                            break;

                        if (delay)
                            Thread.Sleep(0);
                    }
                }
            }
            else
            {
                // Unknown packet size: receive until buffer is full or timeout
                while (_timer.ElapsedMilliseconds < timeoutMs)
                {
                    while ((_RegUartLSR.Read() & 0x01) != 0) // Rx ready
                    {
                        data[n++] = (byte)_RegUartTHR.Read();
                        if (n >= data.Length)
                        {
                            _timer.Stop();
                            return n;
                        }
                    }

                    if (delay)
                        Thread.Sleep(0);
                }
            }
            _timer.Stop();
            return n;
        }

        #endregion

        #region Power and Voltage 
        /// <summary>
        /// The power calls pass straight to the hardware control for this DUT, with the voltage
        /// unchanged.
        /// </summary>
        public void VccPowerUp(float vccVoltage)
        {
             _control.VccPowerUp(_dut, vccVoltage);
        }

        public void VioPowerUp(float vioVoltage)
        {
            _control.VioPowerUp(_dut, vioVoltage);
        }

        public void VccPowerDown()
        {
            _control.VccPowerDown(_dut);
        }

        public void VioPowerDown()
        {
            _control.VioPowerDown(_dut);
        }

        #endregion
    }
}
