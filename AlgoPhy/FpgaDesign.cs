using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using AlbeRo.Logger;
using ViperExceptions;
using AlgoFoundation;
using AlgoPhy;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;

namespace AlgoPhy
{
    public enum DutCrcMode
    {
        DisableSocketCrcEngine,
        CrcOnRead,
        CrcOnWrite,
        CrcOnReadBufferMode,
        CrcOnWriteBufferMode
    }
    public class FpgaDesign : MarshalByRefObject, IDutFpga, IDutDeviceInSocketTests
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        private List<IPinResource> _interposerPinResources;

        public int DutId { get; set; }

        public Stream FpgaBitStream
        {
            // There is no need for a specific FPGA bitfile for this device, since
            // we use the PI FPGA bitfile, that is loaded at Viper startup.
            get { return null; }
        }

        public List<IPinResource> InterposerPinResources
        {
            get
            {
                if (_interposerPinResources == null)
                    _interposerPinResources = new List<IPinResource>();
                return _interposerPinResources;
            }
        }

        public string[] PinResourceFilter { get; protected set; }


        protected IHardwareControl Control;


        protected IDut Dut;

        protected IAlgoFpgaApi FpgaApi { get; set; }

        #region IDutFpga Members

        public IHardwareControl ConstructHardwareControl(IHardware controlHardware)
        {
           return MainboardInterposer.Instance;
        }

        public void InitDut(IHardware dutHardware,
                            IHardwareControl control,
                            IDut dut,
                            IDutData dutData)
        {
             if (FpgaApi == null)
                FpgaApi = new VhdlI2CApi(dutHardware, control, dut, dutData);

            Dut = dut;
            Control = control;
            DutId = dut.Id;

            Logger.Info(" *****  DUT{0}  ****   Init DUT ***** ", DutId);
         }

        /// <summary>
        /// A chance for deriving classes to do some translation for the pin names
        /// displayed in the continuity error message.
        /// </summary>
        /// <param name="inPin">Input pin name.</param>
        /// <returns>Translated pin name, e.g. "FPIO1".</returns>
        public virtual string GetRealPinName(string inPin)
        {
            return inPin;
        }

        /// <summary>
        /// All continuity tests for all pin resources for the specified device
        /// as defined in the target test program file SetUp.cs. 
        /// Every device continuity test gets performed.
        /// The test may contain no arguments, all arguments are set in the target project file.
        /// When more than one argument is defined all argument strings
        /// shall be '&amp;' separated.
        /// e.g Tests={ "DutContinuityCheck" };
        /// </summary>
        /// <returns>Always false; a failed check throws.</returns>
        public virtual bool DoContinuityTest()
        {
            List<IPinResource> pinResources;

            //If no SIO device connection (Bump) pin resources are configured, use all.
            if (this.PinResourceFilter == null || this.PinResourceFilter.Length == 0)
            {
                pinResources = Control.PinResources;
            }
            else //Only used specified pin connections
            {
                pinResources = new List<IPinResource>();
                foreach (string pin in this.PinResourceFilter)
                {
                    var resultSplit = pin.Split('&');
                    if (resultSplit.Length > 1 && resultSplit[1].Contains("SKIP"))
                    {
                        Console.WriteLine("   Skip pin: '{0}' for continuity test ", resultSplit[0]);
                    }
                    else if (Control.PinResources.Any(x => x.PinName == resultSplit[0]))
                    {
                        pinResources.Add(Control.PinResources.Find(x => x.PinName == resultSplit[0]));
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.ContinuityPinNotFound,
                            string.Format("Pin '{0}' not found", pin));
                    }
                }
            }

            var failedPins = Control.DutContinuityCheck(Dut, pinResources);

            if (failedPins.Count != 0)
            {
                var sb = new StringBuilder();
                Control.SetDutDisplay(Dut, DutState.ContinuityTestFailed);
                sb.AppendLine(string.Format("DUT {0} Continuity FAIL, on following pins:", Dut.Id));

                foreach (IPinResource pin in failedPins)
                {
                    sb.AppendLine(string.Format("    DUT {0}:{1}", Dut.Id, GetRealPinName(pin.PinName)));
                }

                throw new ViperException(ErrorCodes.ContinuityCheckFail, sb.ToString());
            }
            return false;
        }

        public virtual bool DoEmptySocketTest()
        {
            return Control.IsDutEmpty(Dut);
        }

        #endregion
    }
}
