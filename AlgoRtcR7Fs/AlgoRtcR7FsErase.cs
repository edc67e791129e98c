/*
 * Erases every flash area with a nonzero EAU_OFFSET value before the region operations. It acts
 * only for a plain job, meaning JobProcess 0 and the default LoadType, and only when
 * AlgoRtcR7FsEnterMode has not already mass-erased the chip in the same run.
 */
using System;
using System.Collections.ObjectModel;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoPhy;

namespace AlgoRtcR7Fs
{
    [Serializable]
    public class AlgoRtcR7FsErase : IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private readonly AlgoRtcR7FsUartCommands _r7FSxUartCommands;
        private R7FSParameters _parms;

        public AlgoRtcR7FsErase(IAlgoFpgaApi api, R7FSParameters parameters)
        {
            _parms = parameters;
            _r7FSxUartCommands = new AlgoRtcR7FsUartCommands(api, _parms);
            Enabled = true;
        }
        /**
         * AlgoRtcR7FsErase.IOperation Interface Implementation
         * 
         */
        public bool Optional
        {
            get { return true; }
        }


        public bool Enabled
        {
            get { return true; }
            set { }
        }

        public string Name
        {
            get { return "Erase"; }
        }


        public bool ModifiesDevice
        {
            get { return true; }
        }

        public void Run()
        {
            byte slotId = 0;

            // Any other JobProcess value, such as the 255 set by Put, makes Run return without
            // touching the chip.
            if (_parms.JobProcess == 0 )
            {
                // Series Erase is only vaild if mass erase isn't executed (Device not secured while MassErase)
                if (_parms.LoadType != R7FSParameters.LoadOperationFlag.DefaultSelection || _parms.IsAlreadyErased)
                    return;

                System.Console.WriteLine("DUT{0} - Erase Synergy Flash ", _parms.DutId);
                // The area count comes from the expected signature in Parameters, not from the
                // chip; AlgoRtcR7FsIdCheckOperation throws when the chip reports a different
                // count. Areas are erased one at a time in ascending order.
                for (slotId = 0; slotId < _parms.DevSignature[SignatureConstants.NoaOffset]; slotId++)
                {
                    // If Area_ProgramMax is not 0 then the area is to be erased
                    if (_parms.GetAreaParameter(slotId, AreaConstants.EAU_OFFSET) != 0)
                    {
                        _r7FSxUartCommands.EraseArea(slotId);
                    }
                }

            }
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
            get { return false; }
        }
    }
}
