/*
 * Reads the chip's 12-byte signature and then each area's 17-byte information over UART, and
 * compares them with the expected values in R7FSParameters. Checks run in a fixed order, device
 * type, then area count, then each area's bytes, and the first difference logs both sides through
 * ShowErrorMessage and throws InvalidPackageOrDevice. Nothing is written to the chip; the baud
 * rate decoded from the signature is only logged.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoPhy;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoRtcR7Fs
{
    /// <summary>
    /// Reads the device's signature and area information via the chip's
    /// interface and compares them with the expected values. This should be
    /// called only after the algorithm reports that its UART initialization
    /// is complete.
    /// </summary>
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public class AlgoRtcR7FsIdCheckOperation : IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private readonly AlgoRtcR7FsUartCommands _r7FSxUartCommands;
        private R7FSParameters _parms;
        private bool _enabled = true;

        public AlgoRtcR7FsIdCheckOperation(IAlgoFpgaApi api, R7FSParameters parameters)
        {
            _parms = parameters;

            _r7FSxUartCommands = new AlgoRtcR7FsUartCommands(api, _parms);
        }
        
        #region IOperation Members


        public bool Optional
        {
            get { return false; }
        }


        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }


        public string Name
        {
            get { return "Device ID Check"; }
        }


        public bool ModifiesDevice
        {
            get { return false; }
        }
        #endregion

        #region IRun Members

        public bool RunSerial
        {
            get { return false;}
        }

        public void Run()
        {
            System.Console.WriteLine("DUT{0}   I D   C H E C K  " , _parms.DutId);

            byte[] deviceInfoAry = new byte[12];    // Inquiry device signature
            byte[] mcuMemSize = new byte[2];

            _r7FSxUartCommands.RequestDeviceSignature(deviceInfoAry);
            // Bytes 4 to 7 are joined most significant first, e.g. 00 01 C2 00 gives 0x0001C200 =
            // 115200.
            UInt32 baudRateVal = ((UInt32)deviceInfoAry[4] << 24) |
                                 ((UInt32)deviceInfoAry[5] << 16) |
                                 ((UInt32)deviceInfoAry[6] << 8) |
                                 deviceInfoAry[7];
            Byte deviceType = deviceInfoAry[SignatureConstants.TypOffset];
            Array.Copy(deviceInfoAry, 10, mcuMemSize, 0, 2);

            // Compare Device-Type
            if (_parms.DevSignature[SignatureConstants.TypOffset] != deviceType)
            {
                _r7FSxUartCommands.ShowErrorMessage(deviceInfoAry, _parms.DevSignature, false);
                throw new ViperException(ErrorCodes.InvalidPackageOrDevice, " Device Signature error: Type mismatch.");
            }

            // Compare Areas in Device
            if (_parms.DevSignature[SignatureConstants.NoaOffset] != deviceInfoAry[SignatureConstants.NoaOffset])
            {
                _r7FSxUartCommands.ShowErrorMessage(deviceInfoAry, _parms.DevSignature, false);
                throw new ViperException(ErrorCodes.InvalidPackageOrDevice, " Device Signature error: Area# mismatch.");
            }

            // Compare Device-Information
            if (deviceType == _parms.DevSignature[SignatureConstants.TypOffset])
            {
                // The chip's count equals the expected one at this point, and each index also
                // selects the matching entry of Parameters.AreaInfo.
                int numOfArea = deviceInfoAry[SignatureConstants.NoaOffset];
                Logger.Info(String.Format("DUT{0} - Device Type: {1}, max. Baudrate: {2} ", _parms.DutId, Enum.GetName(typeof(SynergyFamily), deviceType), baudRateVal));

                // Compare AREA info from devices with AREA info from user
                for (byte counter = 0; counter < numOfArea; counter++)
                {
                    byte[] areaInformation = new byte[17];
                    _r7FSxUartCommands.RequestAreaInformation(counter, areaInformation);
                    // SequenceEqual fails on any difference in length or content, so an expected
                    // table that is not exactly 17 bytes long never matches.
                    if (!Enumerable.SequenceEqual(_parms.AreaInfo[counter], areaInformation))
                    {
                        _r7FSxUartCommands.ShowErrorMessage(areaInformation, _parms.AreaInfo[counter], false);
                        throw new ViperException(ErrorCodes.InvalidPackageOrDevice, String.Format(" Device Area {0} ID error.", counter));
                    }
                }
            }
        }

        #endregion

        #region IValidator Members

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;

        }

        #endregion
        #region ITestable Members

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IDataRunSerial Members

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        #endregion

        public string Get(String msg)
        {
            return null;
        }

        public string Put(String cmd)
        {
            return null;
        }
    }
}
