using AlgoFoundation;
using AlbeRo.Logger;
using AlgoPhy;
using System;
using AlbeRo.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
namespace AlgoRtcR7Fs
{
    [Serializable]
    public class AlgoRtcR7FsVerifyOperation : IConsumeDataV3
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private bool _enabled = true;
        private readonly AlgoRtcR7FsUartCommands _r7FSxUartCommands;

        public AlgoRtcR7FsVerifyOperation(IAlgoFpgaApi api, R7FSParameters parameters, long sliceSize)
        {
            SliceSize = sliceSize;
            _r7FSxUartCommands = new AlgoRtcR7FsUartCommands(api, parameters);
        }

        public string Name
        {
            get
            {
                return "Verify";
            }
        }
        /// <summary>True when the driver operation modifies the contents of the DUT
        /// memory. This will enable the ContainSeed and UseSeed metadata memory region options.</summary>
        public bool ModifiesDevice { get { return false; } }

        /// <summary> The length of a slice in bytes. </summary>
        public long SliceSize { get; private set; }

        #region IConsumeData

        public void BeginWrite(IMultiSlice slice)
        {
            long startAddress = slice.SliceOffset * SliceSize;

            _r7FSxUartCommands.VerifyBlock(startAddress, slice.Length, slice.Data);
        }

        public void EndWrite(IMultiSlice slice)
        {

        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange(int[] rangeCrcs)
        {
        }

        public void EndRange()
        {
        }

        #endregion

        #region IOperation

        /// <summary>True when the driver operation has no errors and is set to execute.
        /// Driver operations should retain validation errors until the next time the Validate() method is called.
        /// Validation errors should be added to the errors collection whether IsValid is true or false.</summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>True when the operation does not need to succeed for the
        /// the file transfer operation to succeed. Returns true for those
        /// driver operations that process memory regions with the NotOptional
        /// option to false.</summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        /// <summary>If true, the operation should run at the conclusion of the
        /// file transfer, granted validation has succeeded.</summary>
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        /// <summary>Driver writer sets to true if other driver operations cannot overlap 
        /// in execution. The framework provides thread-level controls over the session 
        /// entry to prevent driver operations from running at the same time, and can 
        /// be used to further sub-divide session operation access.</summary>
        public bool RunSerial
        {
            get
            {
                return false;
            }
        }

        /// <summary>Tests to see if the DUT can be seen and perform work with the
        /// driver. The method should clear errors even if nothing is to be performed
        /// by the driver. Validate will immediately be called after this method to
        /// determine if the operation will succeed. On DUTs that have multiple ports,
        /// the driver must use the Try(), Catch() and Finally() methods to expose the
        /// correct session to the driver. This makes the driver operation go against
        /// that session.</summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion
    }
}
