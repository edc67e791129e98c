/*
 * Holds the per-device state that the R7FS command and operation objects share through one
 * instance: the DUT id used in every log line, the device signature, the four 17-byte area
 * records, the selected baud rate and load flag, an erase marker, and the AlgoUartDesignSynergy
 * object that ProgramBlock passes packets through.
 */
using AlbeRo.Logger;
using System;

using System.ComponentModel;

namespace AlgoRtcR7Fs
{
    [Serializable]
    public class R7FSParameters
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        // Runtime values
        public int DutId { get; set; }
        public int JobProcess { get; set; }

        public enum LoadOperationFlag
        {
            [Description("Read all settings and write them to the EventLog.")]
            ReadFromDevice = 0x10,
            [Description("Read all settings and put them back into the job.")]
            LoadFromMaster = 0x20,
            DefaultSelection = 0xFF,
        }

        public byte[] DevSignature { get; set; }
        public byte[][] AreaInfo { get; set; }

        public BaudRates MaxBaudRate { get; set; }

        public LoadOperationFlag LoadType { get; set; }

        public bool IsAlreadyErased { get; set; }

        public AlgoUartDesignSynergy.AlgoUartDesignSynergy AlgoUartDesignSynergy;

        public R7FSParameters()
        {
            // Runtime values
            DutId = 0;
            JobProcess = 0;
            LoadType = LoadOperationFlag.DefaultSelection;
            IsAlreadyErased = false;
            DevSignature = new byte[12];
            // Four records of 17 bytes, indexed by AreaType values 0 to 2 plus index 3.
            // RequestAreaInformation fills them with the same record length.
            AreaInfo = new byte[4][];
            AreaInfo[(byte)AreaType.UserCodeFlash] = new byte[17];
            AreaInfo[(byte)AreaType.UserDataFlash] = new byte[17];
            AreaInfo[(byte)AreaType.Config] = new byte[17];
            AreaInfo[3] = new byte[17];
            // ProgramDataPacket and ProgramBlock dereference this field, so it must be assigned
            // before any programming.
            AlgoUartDesignSynergy = null;
        }

        /// <summary>
        /// Joins four bytes starting at lineOffset, big-endian, into one value. For example, bytes
        /// 00 00 40 00 at offsets 1 to 4 give 0x00004000. An index above 3 or a lineOffset above 13
        /// is out of range and throws.
        /// </summary>
        public uint GetAreaParameter(byte index, byte lineOffset)
        {
            return ((uint)AreaInfo[index][lineOffset] << 24 | (uint)AreaInfo[index][lineOffset + 1] << 16 | (uint)AreaInfo[index][lineOffset + 2] << 8 | (uint)AreaInfo[index][lineOffset + 3]);
        }
    }
}
