/*
 * Builds and checks the frames of the R7FS serial flash programming protocol over the UART of an
 * IAlgoFpgaApi. Setup performs the byte-level baud handshake and returns a status code instead of
 * throwing. The single-command methods (Inquiry, SetBaudRate, AuthenticateId, signature and area
 * queries, EraseArea) each send one frame and check the reply. ProgramBlock, ReadBlock and
 * VerifyBlock send one Write or Read command for a whole address range and then move the data in
 * packets of at most 1024 payload bytes. Every frame uses the CalculateChkSum checksum, and
 * protocol failures surface as ViperException carrying an ErrorCodes value.
 */
using System;
using AlbeRo.Logger;
using System.Text;
using AlgoFoundation;
using AlgoPhy;
using ViperExceptions;
using System.Linq;

namespace AlgoRtcR7Fs
{
    [Serializable]
    public class AlgoRtcR7FsUartCommands
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private readonly R7FSParameters _parms;
        private IAlgoFpgaApi _api;
        /// <summary>
        /// Payload limit per data packet. The two length bytes carry payload + 1, so a full
        /// 1024-byte packet is announced as 0x0401.
        /// </summary>
        private readonly long _maxDataPacketSize;


        public AlgoRtcR7FsUartCommands(IAlgoFpgaApi fpgaApi, R7FSParameters parameters)
        {
            _api = fpgaApi;
            _parms = parameters;
            _maxDataPacketSize = 1024;
        }

        /// <summary>
        /// Prints the contents of the buffer and the info about the status.
        /// </summary>
        /// <param name="rxBuffer"></param>
        /// <param name="rxBufferExpected"></param>
        /// <param name="showStatus"></param>
        public void ShowErrorMessage(byte[] rxBuffer, byte[] rxBufferExpected, bool showStatus = true)
        {
            WriteBufferToLogFile($" **** Dut {_parms.DutId}: Device Data: ", rxBuffer, false);
            WriteBufferToLogFile($" **** Dut {_parms.DutId}: Exp.   Data: ", rxBufferExpected, false);

            if (showStatus)
            {
                // Byte 4 holds the status in a status frame. Enum.GetName returns null for a byte
                // that is not an R7FSxStatusCode member, so such codes print with an empty name.
                // rxBuffer needs at least five bytes.
                Logger.Info($" DUT{_parms.DutId}: Status code {rxBuffer[4]:X2} ({Enum.GetName(typeof(R7FSxStatusCode), rxBuffer[4])}) ");
            }
        }

        /// <summary>
        /// Create and send a read/write command package.
        /// </summary>
        /// <param name="startAddress"></param>
        /// <param name="rwCommand"></param>
        /// <param name="areaSize"></param>
        public void SendRwCommand(FlashCommand rwCommand, long startAddress, long areaSize)
        {
            Logger.Info($"   DUT{_parms.DutId}  ****   Send RW command: startAddress:{startAddress:X8}, areaSize:{areaSize:X8} ");

            // The frame is 14 bytes: SOH, length 0x0009 (the command byte plus eight address
            // bytes), command code, start address, inclusive end address, checksum and ETX. Both
            // addresses are sent big-endian.
            byte[] cmdBuf = new byte[14];
            cmdBuf[0] = PacketConstants.SOH;                //Byte 0: Command data header 
            cmdBuf[1] = 0x00;									                     //Byte 1: Length high (always 0x00)
            cmdBuf[2] = 0x09;									                     //Byte 2: Length low 
            cmdBuf[3] = (byte)rwCommand;						               //Byte 3: Command code 
            cmdBuf[4] = (byte)((startAddress >> 24) & 0xFF);	//Byte 4: Address area start address (1st byte) 
            cmdBuf[5] = (byte)((startAddress >> 16) & 0xFF);	//Byte 5: Address area start address (2nd byte) 
            cmdBuf[6] = (byte)((startAddress >> 8) & 0xFF);		//Byte 6: Address area start address (3rd byte) 
            cmdBuf[7] = (byte)(startAddress & 0xFF);			      //Byte 7: Address area start address (4th byte) 
            // The end address is inclusive: start 0x1000 with areaSize 0x400 gives 0x13FF in bytes
            // 8 to 11.
            cmdBuf[8] = (byte)(((startAddress + areaSize - 1) >> 24) & 0xFF);	//Byte 8: Address area end address (1st byte) 
            cmdBuf[9] = (byte)(((startAddress + areaSize - 1) >> 16) & 0xFF);		//Byte 9: Address area end address (2nd byte) 
            cmdBuf[10] = (byte)(((startAddress + areaSize - 1) >> 8) & 0xFF);	//Byte 10: Address area end address (3rd byte) 
            cmdBuf[11] = (byte)((startAddress + areaSize - 1) & 0xFF);			//Byte 11: Address area end address (4th byte) 
            // The checksum is computed before ETX is stored. This does not matter because
            // CalculateChkSum never reads the last two bytes.
            cmdBuf[12] = CalculateChkSum(cmdBuf);				  //Byte 12: Checksum 
            cmdBuf[13] = PacketConstants.ETX;					        //Byte 13: Information code 

            _api.UART_Write(cmdBuf, cmdBuf.Length);
        }

        public void SendDataReadAck()
        {
            // Fixed acknowledgement frame with a precomputed checksum. The summed bytes are 0x00 +
            // 0x02 + 0x15 + 0x00 = 0x17, and 256 - 0x17 = 0xE9.
            byte[] cmdBuf = new byte[]
            {
                PacketConstants.SOD, 0x00, 0x02, (byte)FlashCommand.Read, 0x00, 0xE9, PacketConstants.ETX,
            };

            _api.UART_Write(cmdBuf, cmdBuf.Length);
        }

        /// <summary>
        /// Receive a status package.
        /// Prints errors if the package is not as expected.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="errCode"></param>
        /// <param name="timeoutMs"></param>
        public void ReceiveStatus(FlashCommand command, ErrorCodes errCode, long timeoutMs)
        {
            // Holds the exact frame expected back for a successful command, with status 0x00. The
            // device's reply is compared against it rather than parsed.
            var txControlFrame = new byte[PacketConstants.STATUS_FRAME_LENGTH] {
                PacketConstants.SOD, // SOD
                0x00,          // Length High
                0x02,          // Length Low
                0x00,          // Request
                0x00,          // Status
                0x00,          // Checksum
                PacketConstants.ETX,  // ETX
            };
            txControlFrame[3] = (byte)command;   // Change "Request" flag
            // The checksum must be recomputed after the command byte changes. For Write (0x13),
            // the sum 0x02 + 0x13 = 0x15 gives 0xEB.
            txControlFrame[5] = CalculateChkSum(txControlFrame); // Update checksum

            var rxControlFrame = new byte[PacketConstants.STATUS_FRAME_LENGTH] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            int num = _api.UART_Read(rxControlFrame, PacketConstants.STATUS_FRAME_LENGTH, timeoutMs);

            // A short read (for example a timeout that returns fewer than seven bytes) throws
            // before any comparison, using the caller's error code.
            if (PacketConstants.STATUS_FRAME_LENGTH != num)
            {
                throw new ViperException(errCode, $" Unexpected status frame length ({num}) on {Enum.GetName(typeof(FlashCommand), txControlFrame[3])} command.");
            }
            else if (!txControlFrame.SequenceEqual(rxControlFrame))
            {
                ShowErrorMessage(rxControlFrame, txControlFrame);
                throw new ViperException(errCode, $" Status error on {Enum.GetName(typeof(FlashCommand), txControlFrame[3])} command.");
            }
        }

        public void SendDataPacket(byte[] buffer, long offset, long packetSize, long startAddress)
        {
            if (packetSize > _maxDataPacketSize)
            {
                throw new ViperException(ErrorCodes.algo_uart_prog_fail, $" Packet size ({packetSize}) at block address {startAddress:X8} exceeds max value.");
            }

            // Frame size is payload + 6: SOD, two length bytes, command, payload, checksum, ETX.
            // For a packetSize of 256, the length field is 0x0101 and the array holds 262 bytes.
            var txPacketWithPayload = new byte[packetSize + 6];

            txPacketWithPayload[0] = PacketConstants.SOD; // SOD
            txPacketWithPayload[1] = (byte)((packetSize + 1) >> 8);    // Length High
            txPacketWithPayload[2] = (byte)((packetSize + 1) & 0xFF); // Length Low 
            txPacketWithPayload[3] = (byte)FlashCommand.Write; // Request
            // Array.Copy throws if buffer holds fewer than offset + packetSize bytes.
            Array.Copy(buffer, offset, txPacketWithPayload, 4, packetSize); // Copy payload
            txPacketWithPayload[4 + packetSize] = CalculateChkSum(txPacketWithPayload);  // Update checksum
            txPacketWithPayload[5 + packetSize] = PacketConstants.ETX;// ETX

            _api.UART_Write(txPacketWithPayload, (int)(packetSize + 6));   // Send packet
        }

        public int ProgramDataPacket(byte[] buffer, long offset, long packetSize, long startAddress)
        {
            if (packetSize > _maxDataPacketSize)
            {
                throw new ViperException(ErrorCodes.algo_uart_prog_fail, $" Packet size ({packetSize}) at block address {startAddress:X8} exceeds max value.");
            }

            var txPacketWithPayload = new byte[packetSize + 6];

            txPacketWithPayload[0] = PacketConstants.SOD; // SOD
            txPacketWithPayload[1] = (byte)((packetSize + 1) >> 8);    // Length High
            txPacketWithPayload[2] = (byte)((packetSize + 1) & 0xFF); // Length Low 
            txPacketWithPayload[3] = (byte)FlashCommand.Write; // Request
            Array.Copy(buffer, offset, txPacketWithPayload, 4, packetSize); // Copy payload
            txPacketWithPayload[4 + packetSize] = CalculateChkSum(txPacketWithPayload);  // Update checksum
            txPacketWithPayload[5 + packetSize] = PacketConstants.ETX;// ETX

            // Frames the packet exactly like SendDataPacket but hands it to AlgoUartDesignSynergy
            // instead of writing the UART directly. ProgramBlock treats a returned 0 as success,
            // -1 as a driver failure and any other value as a device status code.
            // _parms.AlgoUartDesignSynergy must be set before this is called.
            return _parms.AlgoUartDesignSynergy.SendDataPacketForWriting(txPacketWithPayload);   // Send packet for later status check
        }

        /// <summary>
        /// UART Read and received buffer check
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="packetSize"></param>
        public void ReceiveDataPacket(byte[] buffer, long offset, long packetSize, long startAddress)
        {
            if (packetSize > _maxDataPacketSize)
            {
                throw new ViperException(ErrorCodes.algo_uart_read_fail, $" Packet size ({packetSize}) at block address {startAddress:X8} exceeds max value.");
            }

            var rxDataPacket = new byte[packetSize + 6];

            // Asks for the largest possible packet of packetSize + 6 bytes and waits up to
            // TIMEOUT_3S.
            int rxNumBytes = _api.UART_Read(rxDataPacket, (int)packetSize + 6, (long)TimeOuts.TIMEOUT_3S);

            // The read is accepted when it returns between 7 and packetSize + 6 bytes, meaning at
            // least a header, one byte and the trailer. Anything else, including zero bytes on
            // timeout, throws algo_uart_receive_fail.
            if (rxNumBytes > 6 && rxNumBytes < (packetSize + 7))
            {
                if (rxDataPacket[3] != (byte)FlashCommand.Read)
                {
                    Logger.Info($"   DUT{_parms.DutId}  *******   UART Read: Packet Status Error: Expected: 0x15 - Actual: 0x{rxDataPacket[3]:X} ");
                    throw new ViperException(ErrorCodes.algo_uart_receive_fail, $" UART Read: ERROR - Status: {rxDataPacket[3]:X} at address: 0x{(startAddress + offset):X}");
                }
                else
                {   // check checksum
                    // The checksum is taken over the bytes actually received. The device's
                    // checksum sits just before ETX, at rxNumBytes - 2.
                    byte calcStatus = CalculateChkSum(rxDataPacket, rxNumBytes);

                    if (calcStatus != rxDataPacket[rxNumBytes - 2])
                    {
                        Logger.Info($"   DUT{_parms.DutId}  *******   UART Read: Packet crc Error: Expected: {rxDataPacket[rxNumBytes - 2]:X} - Actual: {calcStatus:X} ");
                        throw new ViperException(ErrorCodes.algo_uart_receive_fail, $" UART Read: Checksum ERROR in packet at address: 0x{(startAddress + offset):X}");
                    }

                    // The payload starts at index 4, after SOD, the two length bytes and the
                    // command echo. It is written at offset, so consecutive packets fill the
                    // caller's buffer in order.
                    Array.Copy(rxDataPacket, 4, buffer, offset, packetSize);
                }
            }
            else
            {
                Logger.Error($"   DUT{_parms.DutId}  ****   UART Read - did not finish successful !!! - Keep the data.  ");
                throw new ViperException(ErrorCodes.algo_uart_receive_fail, $" UART Read: ERROR - Status: {rxDataPacket[3]:X} at address: 0x{(startAddress + offset):X} ");
            }
        }

        /// <summary>
        /// Activates R7FS flash programming mode in the microcontroller.
        /// R7FS will automatically detect the baud rate of the Host.
        /// </summary>
        /// <param name="maxRetryCount"></param>
        public R7FSxStatusCode Setup(BaudRates initialBaudRate, uint maxRetryCount = 10)
        {
            uint setupRetryCount = 0;

            Logger.Info($" ----- DUT{_parms.DutId} - Set Baud Rate to {(int)initialBaudRate} ----- ");
            // The host UART is switched to the starting rate before any handshake byte is sent.
            _api.UART_Setup((int)initialBaudRate);

            byte[] autoBaudSet = new byte[1] { 0x00 };
            byte[] rxBuffer = new byte[1] { 0X00 };

            // Send auto Baud rate detection until receiving response, retry up to maxRetryCount times before timeout
            for (; setupRetryCount < maxRetryCount; setupRetryCount++)
            {
                // Sends one 0x00 byte per attempt and stops at the first attempt that reads back
                // exactly one 0x00 byte. With the default of 10, up to ten bytes are sent.
                _api.UART_Write(autoBaudSet, 1);
                if (1 == _api.UART_Read(rxBuffer, 1))
                {
                    if (rxBuffer[0] == 0x00)
                    {
                        break;
                    }
                }
            }

            // The counter reaches maxRetryCount only if no attempt broke out of the loop. A
            // maxRetryCount of 0 therefore always returns STATUS_INIT_ERROR.
            if (setupRetryCount == maxRetryCount)
            {
                return R7FSxStatusCode.STATUS_INIT_ERROR;
            }

            // Send authentication setup bytes
            // Make sure communication status and target device bit rate are compatible

            autoBaudSet[0] = 0x55;
            // Second handshake step: 0x55 has just been stored in the same one-byte array, and the
            // only accepted reply is a single 0xC3 byte.
            _api.UART_Write(autoBaudSet, 1);

            // A missing reply and a wrong reply both map to STATUS_BOOTCODE_ERROR. Setup returns
            // codes and leaves the decision to throw to its caller.
            if ((1 != _api.UART_Read(rxBuffer, 1)) || (rxBuffer[0] != 0xC3))
            {
                return R7FSxStatusCode.STATUS_BOOTCODE_ERROR;
            }

            return R7FSxStatusCode.STATUS_OK;
        }

        /// <summary>
        /// Sends inquiry command and verifies the results
        /// </summary>
        public void Inquiry(byte[] status = null)
        {
            // The expected reply is a status frame for command 0x00 with status 0x00. Its checksum
            // is 256 - 0x02 = 0xFE.
            byte[] rxExpected = new byte[PacketConstants.STATUS_FRAME_LENGTH] { PacketConstants.SOD, 0x00, 0x02, (byte)FlashCommand.Inquiry, 0x00, 0xFE, PacketConstants.ETX };
            byte[] tx_buffer = new byte[6] { PacketConstants.SOH, 0x00, 0x01, 0x00, 0xFF, PacketConstants.ETX };
            byte[] rx_buffer = new byte[PacketConstants.STATUS_FRAME_LENGTH];

            // The 0xFF already in the array is overwritten by the computed checksum. The summed
            // bytes are 0x00 + 0x01 + 0x00, which gives 0xFF again.
            tx_buffer[4] = CalculateChkSum(tx_buffer);  // Update checksum

            _api.UART_Write(tx_buffer, tx_buffer.Length);

            int rxNumBytes = _api.UART_Read(rx_buffer, PacketConstants.STATUS_FRAME_LENGTH);

            // The reply is logged before its length is checked, so a short or empty reply still
            // appears in the log.
            WriteBufferToLogFile($"DUT{_parms.DutId} - Inquiry Result packet ({rxNumBytes} bytes):", rx_buffer);

            if (PacketConstants.STATUS_FRAME_LENGTH != rxNumBytes)
            {
                throw new ViperException(ErrorCodes.algo_uart_read_fail, $" Unexpected status frame length ({rxNumBytes}) on {Enum.GetName(typeof(FlashCommand), rxExpected[3])} command.");
            }
            else if (status != null)
            {
                // When the caller passes a status array, only the status byte is copied into
                // status[0] and no comparison is made. A non-OK status then does not throw here,
                // and the caller must inspect it.
                status[0] = rx_buffer[4];
            }
            else if (!rxExpected.SequenceEqual(rx_buffer))
            {
                ShowErrorMessage(rx_buffer, rxExpected);
                throw new ViperException(ErrorCodes.algo_uart_read_fail, $" Status error on {Enum.GetName(typeof(FlashCommand), rxExpected[3])} command.");
            }
        }

        public void SetBaudRate(BaudRates baudRate)
        {
            // The frame is 10 bytes: SOH, length 0x0005 (command plus four rate bytes), BaudSet
            // code, the rate big-endian, checksum and ETX. For 115200 (0x0001C200), bytes 4 to 7
            // are 00 01 C2 00.
            byte[] txCommand = new byte[10];

            txCommand[0] = PacketConstants.SOH; // SOD
            txCommand[1] = 0x00;
            txCommand[2] = 0x05;
            txCommand[3] = (byte)FlashCommand.BaudSet; // Request
            txCommand[4] = (byte)(((int)baudRate >> 24) & 0xFF);
            txCommand[5] = (byte)(((int)baudRate >> 16) & 0xFF);
            txCommand[6] = (byte)(((int)baudRate >> 8) & 0xFF);
            txCommand[7] = (byte)((int)baudRate & 0xFF);
            txCommand[8] = CalculateChkSum(txCommand);  // Update checksum
            txCommand[9] = PacketConstants.ETX;// ETX

            // Set new baud rate in MCU
            _api.UART_Write(txCommand, txCommand.Length);

            // The device acknowledges at the old rate, so the status is read before the host UART
            // is reconfigured. Switching first would make this read use the new rate.
            ReceiveStatus(FlashCommand.BaudSet, ErrorCodes.algo_uart_read_fail, (long)TimeOuts.TIMEOUT_100MS);

            //Now change the baud rate of the host. Ensure timing is within +-5%.
            //After sending the command for changing the bit rate, prepare and input the bit rate to be used during the flash memory programming.
            //n order to prevent the commencement of match-detection processing during a tuning operation, insert a wait time
            //of at least one bit before executing the command that changes the bit rate.
            Logger.Info($"DUT{_parms.DutId} - Set Baud Rate to {(int)baudRate}");
            // From this call on, every UART exchange runs at baudRate.
            _api.UART_Setup((int)baudRate);
            // A 20 ms pause follows the host rate change before the method returns.
            System.Threading.Thread.Sleep(20);

        }

        /// <summary>
        /// Performs ID authentication using command 0x30.
        /// 
        /// </summary>
        /// <param name="buffer"></param>
        public void AuthenticateId(byte[] buffer)
        {
            byte[] txIdAuth = new byte[22];

            txIdAuth[0] = PacketConstants.SOH; // SOD
            txIdAuth[1] = 0x00;
            // The length 0x11 (17) covers the command byte plus the 16 ID bytes.
            txIdAuth[2] = 0x11;
            txIdAuth[3] = (byte)FlashCommand.IdAuth;

            // Takes the first 16 bytes of buffer. A shorter buffer makes Array.Copy throw.
            Array.Copy(buffer, 0, txIdAuth, 4, 16);  // Copy 16 bytes of id key

            txIdAuth[20] = CalculateChkSum(txIdAuth);  // Update checksum
            txIdAuth[21] = PacketConstants.ETX;// ETX

            Logger.Info($"DUT{_parms.DutId} - Write: ID authenticate cmd");

            _api.UART_Write(txIdAuth, txIdAuth.Length);

            // Uses the long TIMEOUT_100S wait for the status frame, the same wait used after an
            // erase.
            ReceiveStatus(FlashCommand.IdAuth, ErrorCodes.algo_uart_read_fail, (long)TimeOuts.TIMEOUT_100S);
        }

        public void RequestDeviceSignature(byte[] buffer)
        {
            byte[] txSignRequest = new byte[6];
            // The reply must be exactly 18 bytes. The 12 bytes copied out sit between a 4-byte
            // header and a 2-byte trailer (checksum and ETX).
            byte[] rxSignData = new byte[18];

            txSignRequest[0] = PacketConstants.SOH; // SOD
            txSignRequest[1] = 0x00;
            txSignRequest[2] = 0x01;
            txSignRequest[3] = (byte)FlashCommand.Signature;
            txSignRequest[4] = CalculateChkSum(txSignRequest);  // Update checksum
            txSignRequest[5] = PacketConstants.ETX;// ETX

            _api.UART_Write(txSignRequest, txSignRequest.Length);

            int rxNumBytes = _api.UART_Read(rxSignData, rxSignData.Length);

            if (rxNumBytes != rxSignData.Length)
            {
                throw new ViperException(ErrorCodes.algo_uart_read_fail, $" Unexpected status frame length ({rxNumBytes}) on {Enum.GetName(typeof(FlashCommand), txSignRequest[3])} command.");
            }

            WriteBufferToLogFile($"DUT{_parms.DutId} - Signature packet ({rxNumBytes} bytes): ", rxSignData);
            // The reply is accepted on its length and command byte. If byte 3 is not the Signature
            // code, the method returns without error and leaves buffer unchanged.
            if (rxSignData[3] == (byte)FlashCommand.Signature)
            {
                Array.Copy(rxSignData, 4, buffer, 0, 12);  // Copy 12 bytes of signal
            }
        }
        public void RequestAreaInformation(byte areaNr, byte[] buffer)
        {
            byte[] txAreaCmd = new byte[7];
            // The reply is 23 bytes: a 4-byte header, the 17-byte area record and a 2-byte
            // trailer.
            byte[] rxAreaData = new byte[23];

            txAreaCmd[0] = PacketConstants.SOH; // SOD
            txAreaCmd[1] = 0x00;
            txAreaCmd[2] = 0x02;
            txAreaCmd[3] = (byte)FlashCommand.AreaInfo;
            // The area number is the single parameter, which is why the length field is 0x02.
            txAreaCmd[4] = areaNr;
            txAreaCmd[5] = CalculateChkSum(txAreaCmd);  // Update checksum
            txAreaCmd[6] = PacketConstants.ETX;// ETX

            _api.UART_Write(txAreaCmd, txAreaCmd.Length);

            int rxNumBytes = _api.UART_Read(rxAreaData, rxAreaData.Length);

            if (rxNumBytes != rxAreaData.Length)
            {
                throw new ViperException(ErrorCodes.algo_uart_read_fail, $" Unexpected status frame length ({rxNumBytes}) on {Enum.GetName(typeof(FlashCommand), txAreaCmd[3])} command.");
            }

            WriteBufferToLogFile($"DUT{_parms.DutId} - Area{areaNr} Info packet ({rxNumBytes} bytes): ", rxAreaData);
            if (rxAreaData[3] == (byte)FlashCommand.AreaInfo)
            {
                // buffer must hold at least 17 bytes. If byte 3 is not the AreaInfo code, nothing
                // is copied and no error is raised.
                Array.Copy(rxAreaData, 4, buffer, 0, 17);  // Copy 17 bytes for one area
            }
        }

        public void EraseArea(byte areaNr)
        {
            byte[] txEraseCmd = new byte[14];

            // The addresses come from the stored area record, so _parms.AreaInfo[areaNr] must
            // already hold the device's record. Unlike SendRwCommand, the end address is sent as
            // stored and is not derived from a size.
            uint startAddress = _parms.GetAreaParameter(areaNr, AreaConstants.SAD_OFFSET);
            uint endAddress = _parms.GetAreaParameter(areaNr, AreaConstants.EAD_OFFSET);

            Logger.Info($"   DUT{_parms.DutId}  ****   UART Erase:  StartAddress:{startAddress:X8}, EndAddress:{endAddress:X8}");

            txEraseCmd[0] = PacketConstants.SOH; // SOD
            txEraseCmd[1] = 0x00;
            txEraseCmd[2] = 0x09;
            txEraseCmd[3] = (byte)FlashCommand.Erase;
            // Byte casts keep only the low 8 bits, so each shift selects one byte of the
            // big-endian address.
            txEraseCmd[4] = (byte)(startAddress >> 24);
            txEraseCmd[5] = (byte)(startAddress >> 16);
            txEraseCmd[6] = (byte)(startAddress >> 8);
            txEraseCmd[7] = (byte)(startAddress);
            txEraseCmd[8] = (byte)(endAddress >> 24);
            txEraseCmd[9] = (byte)(endAddress >> 16);
            txEraseCmd[10] = (byte)(endAddress >> 8);
            txEraseCmd[11] = (byte)(endAddress);
            txEraseCmd[12] = CalculateChkSum(txEraseCmd);  // Update checksum
            txEraseCmd[13] = PacketConstants.ETX;// ETX

            _api.UART_Write(txEraseCmd, txEraseCmd.Length);

            ReceiveStatus(FlashCommand.Erase, ErrorCodes.algo_uart_read_fail, (long)TimeOuts.TIMEOUT_100S);

        }

        public void ProgramBlock(long startAddress, long areaSize, byte[] buffer)
        {
            Logger.Info($"   DUT{_parms.DutId}  ****   Program block: startAddress:{startAddress:X}, areaSize:{areaSize:X} ");

            int num = 0;

            // The Write command covering the whole range must be acknowledged (within
            // TIMEOUT_100MS) before any data packet is queued.
            SendRwCommand(FlashCommand.Write, startAddress, areaSize);
            ReceiveStatus(FlashCommand.Write, ErrorCodes.algo_uart_prog_fail, (long)TimeOuts.TIMEOUT_100MS);

            long packetSize = 0;
            long writeIndex = 0;

            long bytesLeft = areaSize;
            while (bytesLeft > 0)
            {
                // Splits the range into full 1024-byte packets plus a remainder. For areaSize
                // 0x900 (2304), the packets are 1024, 1024 and 256 bytes.
                packetSize = (bytesLeft > _maxDataPacketSize) ? _maxDataPacketSize : bytesLeft;

                num = ProgramDataPacket(buffer, writeIndex, packetSize, startAddress + writeIndex);

                writeIndex += packetSize;
                bytesLeft = bytesLeft - packetSize;
                // writeIndex has already moved past the failing packet, so the failed range below
                // is computed from writeIndex - packetSize.
                if (num != 0)
                    break;
            }
            
            // A final status is collected only if every packet was queued without error. This call
            // also runs when areaSize is 0 and no packet was sent.
            if (num == 0)
            {
                num = _parms.AlgoUartDesignSynergy.Wait4Status();
            }

            if (num != 0)
            {
                // This names the last packet handled. If the second of three packets fails for an
                // area at 0x1000, the range shown is 0x1400 to 0x17FF.
                long failedAddress = startAddress + writeIndex - packetSize;
                long failedAddressEnd = startAddress + writeIndex - 1;
                // -1 is reported as a driver failure. Any other non-zero value is printed as a
                // status code with its R7FSxStatusCode name, which is empty when the value is not
                // an enum member.
                if (num == -1)
                {
                    throw new ViperException(ErrorCodes.algo_uart_prog_fail, $"Write command driver failed  in address range: {failedAddress:X8}-{failedAddressEnd:X8}. ");
                }
                else
                {
                    throw new ViperException(ErrorCodes.algo_uart_prog_fail, $"Write command failed in address range {failedAddress:X8}-{failedAddressEnd:X8}. Status code {num:X2} ({Enum.GetName(typeof(R7FSxStatusCode), num)}) ");
                }

            }
        }

        public void ReadBlock(long startAddress, long areaSize, byte[] buffer)
        {
            Logger.Info($"   DUT{_parms.DutId}  ****   Read block: startAddress:{startAddress:X}, areaSize:{areaSize:X} ");

            // No status frame is read after the Read command. The first data packet is expected
            // directly, and buffer must hold at least areaSize bytes.
            SendRwCommand(FlashCommand.Read, startAddress, areaSize);

            long packetSize = 0;
            long rxIndex = 0;

            long bytesLeft = areaSize;
            while (bytesLeft > 0)
            {
                packetSize = (bytesLeft > _maxDataPacketSize) ? _maxDataPacketSize : bytesLeft;

                ReceiveDataPacket(buffer, rxIndex, packetSize, startAddress + rxIndex);

                rxIndex += packetSize;
                bytesLeft = bytesLeft - packetSize;

                // Every packet except the last one is acknowledged. A 2304-byte read therefore
                // receives three packets and sends two acknowledgements.
                if (bytesLeft > 0)
                {
                    SendDataReadAck();
                }
            }
        }

        public void VerifyBlock(long startAddress, long areaSize, byte[] buffer)
        {
            Logger.Info($"   DUT{_parms.DutId}  ****   Verify block: startAddress:{startAddress:X}, areaSize:{areaSize:X} ");

            // One scratch packet buffer is reused for every packet, so the device data is never
            // stored as a whole. Only the comparison against buffer is kept.
            byte[] rxBuffer = new byte[_maxDataPacketSize];

            SendRwCommand(FlashCommand.Read, startAddress, areaSize);

            long packetSize = 0;
            long rxIndex = 0;

            long bytesLeft = areaSize;
            while (bytesLeft > 0)
            {
                packetSize = (bytesLeft > _maxDataPacketSize) ? _maxDataPacketSize : bytesLeft;

                // Each packet is received at offset 0 of the scratch buffer. The address passed in
                // only feeds the error messages.
                ReceiveDataPacket(rxBuffer, 0, packetSize, startAddress + rxIndex);

                for (long bytesPos = 0; bytesPos < packetSize; bytesPos++)
                {
                    if (rxBuffer[bytesPos] != buffer[rxIndex + bytesPos])
                    {
                        // The whole 1024-byte scratch buffer is logged, with the first four bytes
                        // on their own line. The mismatch message gives the absolute address
                        // (startAddress + rxIndex + bytesPos).
                        WriteBufferToLogFile($" **** Dut {_parms.DutId}: Device Data: ", rxBuffer, true);

                        throw new ViperException(ErrorCodes.algo_uart_read_fail, $"Verify Failed at Addr: 0x{startAddress + rxIndex + bytesPos:X} - Exp:{buffer[rxIndex + bytesPos]:X2}   Data:{rxBuffer[bytesPos]:X2} ");

                    }
                }

                rxIndex += packetSize;
                bytesLeft = bytesLeft - packetSize;
                if (bytesLeft > 0)
                {
                    SendDataReadAck();
                }
            }

        }

        /// <summary>
        /// Calculates error check (modulo 256)
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        protected byte CalculateChkSum(byte[] buf)
        {
            return CalculateChkSum(buf, buf.Length);
        }

        /// <summary>
        /// Calculates error check (modulo 256)
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        protected byte CalculateChkSum(byte[] buf, int length)
        {
            byte chkSum = 0;
            // Sums the bytes from index 1 up to length - 3. This skips the leading SOH or SOD and
            // the trailing checksum slot and ETX. The byte sum wraps modulo 256 in the default
            // unchecked context.
            for (int i = 1; i < length - 2; i++)
            {
                chkSum += buf[i];
            }
            // Returns the two's complement of the sum, so the summed bytes plus the checksum equal
            // 0 modulo 256. A sum of 0 gives (byte)256 = 0, and a sum of 0x17 gives 0xE9.
            return (byte)(256 - chkSum);
        }
        
        /// <summary>
        /// Logs the buffer as hex, 32 bytes per line, with startText leading the first line. A null
        /// or empty buffer logs nothing at all, not even startText.
        /// </summary>
        protected void WriteBufferToLogFile(string startText, byte[] buffer, bool headerFirst = false)
        {
            int num = 0;
            StringBuilder sb = new StringBuilder();
            sb.Append(startText);
            if (null != buffer)
            {
                foreach (byte item in buffer)
                {
                    sb.Append($"{item:X2} ");
                    num++;
                    // With headerFirst, the first four bytes go out on their own line and counting
                    // restarts. A 40-byte buffer then logs lines of 4, 32 and 4 bytes.
                    if (true == headerFirst && num == 4)
                    {
                        Logger.Info(sb.ToString());
                        sb = new StringBuilder();
                        headerFirst = false;
                        num = 0;
                    }
                    else if (num % 32 == 0)
                    {
                        Logger.Info(sb.ToString());
                        sb = new StringBuilder();
                    }
                }
            }
            // Flushes a partial last line. When the count ends on a multiple of 32, that line was
            // already logged inside the loop.
            if (num % 32 != 0)
            {
                Logger.Info(sb.ToString());
            }
        }
    }
}
