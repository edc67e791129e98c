/*
 * Takes power away from the device: drives the reset pin EX1 low, waits 5 ms, then switches off
 * Vcc followed by Vio. Init assigns it as PowerDown, and DoEmptySocketTest runs it after its
 * connection attempt.
 */
using System;
using System.Collections.ObjectModel;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoPhy;

namespace AlgoRtcR7Fs
{
    [Serializable]
    public class AlgoRtcR7FsPowerDownOperation : IRun
    {
        private readonly IAlgoFpgaApi _api;
        private bool _enabled = true;

        public AlgoRtcR7FsPowerDownOperation(IAlgoFpgaApi api)
        {
            _api = api;
        }

        #region IRun Members
        public void Run()
        {
            _api.SetPin("EX1", false);      // RST pin is asserted low before power down
            // The pause lies between asserting reset and removing the supplies.
            System.Threading.Thread.Sleep(5);
            // The core supply is switched off before the I/O supply.
            _api.VccPowerDown();
            _api.VioPowerDown();
        }

        #endregion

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
            get { return "Power Down"; }
        }


        public bool ModifiesDevice
        {
            get { return false; }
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
        public bool RunSerial
        {
            get { return false; }
        }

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
