/*
 * Brings the chip into serial programming mode over UART: connect at 9600 baud, ask whether
 * security is enabled, then send either a fixed mass-erase key or the configured password, and
 * finally switch to the configured baud rate. It shares R7FSParameters with the other operations
 * and records in IsAlreadyErased whether the mass-erase path was taken; AlgoRtcR7FsErase reads
 * that flag to skip its own erase. Init adds it to PreRegionOperations before the ID check.
 */
using System;
using System.Collections.ObjectModel;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoPhy;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoRtcR7Fs
{
    [Serializable]
    public class AlgoRtcR7FsEnterMode : IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private readonly AlgoRtcR7FsUartCommands _r7FSxUartCommands;
        private readonly R7FSParameters _parms;

        #region Enter Serial Mode Parameters
        /// <summary>
        /// Defaults to Disable. Mass erase happens only when this is Enable, the chip reports
        /// security, and LoadType is DefaultSelection; in every other secured case PasswordValue,
        /// 16 zero bytes by default, is sent as is.
        /// </summary>
        [ConfigurableAttribute(displayName: "Mass Erase", access: ConfigurationAccess.UIListSingle, description: "If enabled and not restricted by device settings, all User and Config area will be erased.")]
        public SynergyFeatureSelection MassEraseSelection { get; set; }
        // Factory setting, value maybe changed at runtime
        [ConfigurableAttribute(displayName: "Authentication password - Byte Array ", access: ConfigurationAccess.UIListSingle, description: "If serial programming is protected by ID code enter the correct ID (MSB-LSB) for authentication.", presentation: ConfigurationPresentation.ShowOneLineWithIndex)]
        public byte[] PasswordValue { get; set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Each instance makes its own command object over the shared Parameters.
        /// </summary>
        public AlgoRtcR7FsEnterMode(IAlgoFpgaApi api, R7FSParameters parameters)
        {
            _parms = parameters;
            _r7FSxUartCommands = new AlgoRtcR7FsUartCommands(api, _parms);
            Enabled = true;
            MassEraseSelection = SynergyFeatureSelection.Disable;
            PasswordValue = new byte[16];
        }
        #endregion

        #region IOperation Members
        public bool Optional
        {
            get { return false; }
        }


        /// <summary>
        /// Always returns true and the setter discards values, so the constructor's assignment and
        /// any later one have no effect.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
            set { }
        }
        

        public string Name
        {
            get { return "Enter Serial Programming Mode"; }
        }


        public bool ModifiesDevice
        {
            get { return false; }
        }

        #endregion

        #region IRun Members

        public void Run()
        {
            byte[] idKey = new byte[] {0x41, 0x4c, 0x65, 0x52, 0x41, 0x53, 0x45, 0xFF,
                                       0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
            byte[] inquiryData = new byte[1];
            R7FSxStatusCode mStatus = R7FSxStatusCode.STATUS_OK;

            // Cleared at the start of every run so an earlier mass erase can't make
            // AlgoRtcR7FsErase skip erasing this time.
            _parms.IsAlreadyErased = false;
            // The first exchange always uses 9600 baud; any status other than STATUS_OK aborts
            // with the status name in the message.
            mStatus = _r7FSxUartCommands.Setup(BaudRates.Default9600, 10);
            if (mStatus != R7FSxStatusCode.STATUS_OK)
            {
                throw new ViperException(ErrorCodes.SocketDriver, String.Format("Timeout error - Chip did not respond to initial commands ({0}).", Enum.GetName(typeof(R7FSxStatusCode), mStatus)));
            }
            // Only the first byte of the reply is inspected below.
            _r7FSxUartCommands.Inquiry(inquiryData);

            if (inquiryData[0] != 0) // Yes, security feature is enabled
            {
                if ((MassEraseSelection == SynergyFeatureSelection.Enable)  // Mass erase is enabled and ..
                    && (_parms.LoadType == R7FSParameters.LoadOperationFlag.DefaultSelection))  // not an operation on the chip case
                {
                    // Sending "mass erase" ID key to the device.
                    _r7FSxUartCommands.AuthenticateId(idKey);
                    _parms.IsAlreadyErased = true;  // Chip is in "Serial programing" mode and already erased (all user and config area).
                    Logger.Info(String.Format(" ----- DUT{0} - ALL ERASE OK ----- ", _parms.DutId));

                }else   // usual ID Authentication
                {
                    // Sending authentication id code (128 bits) to the device.
                    _r7FSxUartCommands.AuthenticateId(PasswordValue);
                    Logger.Info(String.Format(" ----- DUT{0} - AUTHENTICATION OK ----- ", _parms.DutId));
                }
            }

            // If needed speed up baudrate for following commands.
            if (_parms.MaxBaudRate != BaudRates.Default9600)
            {
                // The rate changes only after authentication, so the key or password is always
                // exchanged at 9600 baud; the inquiry that follows is the first command at the new
                // rate.
                _r7FSxUartCommands.SetBaudRate(_parms.MaxBaudRate);
                _r7FSxUartCommands.Inquiry(null);
            }

            Logger.Info(String.Format(" ----- DUT{0} - Init Device OK ----- ", _parms.DutId));
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(String cmd)
        {
            return null;
        }

        public string Get(String msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial
        {
            get { return true; }
        }
        #endregion
    }
}
