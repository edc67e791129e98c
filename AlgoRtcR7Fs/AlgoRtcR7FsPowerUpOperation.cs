using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlbeRo.Logger;
using AlgoUartDesignSynergy;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoPhy;
using ViperExceptions;

namespace AlgoRtcR7Fs
{
    [Serializable]
    public class AlgoRtcR7FsPowerUpOperation : IRun
    {
        private IAlgoFpgaApi _api;
        private R7FSParameters _parms;
        private bool _enabled = true;

        #region ITccIvccConfiguration Members

        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }
        #endregion


        public AlgoRtcR7FsPowerUpOperation(IAlgoFpgaApi api, R7FSParameters parameters)
        {
            _api = api;
            _parms = parameters;
            VccVoltage = 3.3f;
            VioVoltage = 3.3f;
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
            get { return "Power Up"; }
        }


        public bool ModifiesDevice
        {
            get { return false; }
        }
        #endregion


        #region IDataRunSerial Members

        public bool RunSerial
        {
            get { return true; }
        }
        #endregion

        #region IRun Members
        public void Run()
        {
            if (_parms.AlgoUartDesignSynergy.Setup() == -1)
            {
                throw new ViperException(ErrorCodes.SocketDriver, " MB - ByteCode did not start up. ");
            }

            _api.SetPin("EX1", false);      // EX1 is the RST pin of the device, held low to reset it
            _api.SetPin("EX2", false);      // EX2 is the MD pin of the device, held at '0' for serial flash programing operation

            _api.VccPowerUp(VccVoltage);
            _api.VioPowerUp(VioVoltage);

            System.Console.WriteLine("DUT{0} - Do PowerUp VCC:{1:f} - VCCio:{2:f} ", _parms.DutId, VccVoltage, VioVoltage);

            Thread.Sleep(10);               // wait 10ms before releasing reset
            _api.SetPin("EX1", true);       // De-Assert reset pin

            // Once RES is driven high, MD is sampled.
            // "0" - is the serial uart interface select mode used for flash programming
            Thread.Sleep(30);               // wait 30ms until chip is in serial prog mode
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
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
    }
}
