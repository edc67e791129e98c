/*
 * Describes one Renesas Synergy device variant to the programmer framework. The constructor sets
 * fixed identity data, the expected 12-byte signature and four 17-byte area tables. Init turns
 * these into one shared R7FSParameters object and the pipeline: power-up, entering serial mode,
 * the ID check, erase, then one memory region per flash area with write, read and verify
 * operations. Every operation keeps the same Parameters instance, so flags set by Put or while
 * entering serial mode are seen by all of them. Init must run before DoContinuityTest,
 * DoEmptySocketTest or Put, since they read Parameters, PowerUp and PowerDown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoBase;
using AlgoPhy;
using AlgoFoundation;
using AlgoUartDesignSynergy;
using Newtonsoft.Json;

namespace AlgoRtcR7Fs
{
    /// <summary>
    /// All configurable values below are public and settable, and Init reads their current values,
    /// so edits made between construction and Init decide the regions and operations that get
    /// built.
    /// </summary>
    [Serializable]
    public class AlgoRtcR7Fs : BaseAlgo
    {
        #region Constructor
        /// <summary>
        /// Only stores factory defaults; no region or operation exists until Init runs.
        /// </summary>
        public AlgoRtcR7Fs()
        {
            FamilyFlag = DriverFamilyFlag.Micro;
            ReleaseStatus = DriverReleaseStatus.Production;
            Name = "Synergy";
            Keywords = "UART";
            AlgoTypeVersion = 1;
            Version = 0;            // Algo Revision
            AlgoFlavor = 0;
            DeviceId = 29767;
            MemorySize = "2MB";      // "K" = 1024, "M" = 1024 * 1024
            Manufacturer = ManufacturerList.Renesas;
            Keywords = "Synergy UART";
            DeviceMenuName = "R7FS5D97E2A01CFP";
            DevicePackage = "LQFP100";
            AdapterListString = "140101";
            IoVoltageLevels = VoltageLevels.V33;
            PartNamesString = "R7FS5D97E2A01CFP,R7FS5D97E3A01CFP";
            // Bytes 4-7 = max. baud rate (0x002DC6C0 = 3000000), byte 8 = number of areas, byte 9 = device type
            DevSignature = new byte[] { 0x02, 0xDC, 0x6C, 0x00, 0x00, 0x2D, 0xC6, 0xC0, 0x04, 0x03, 0x00, 0x00 };
            // [0] = Code Flash Info (part 1)
            AreaInfo0 = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xFF, 0xFF, 0x00, 0x00, 0x20, 0x00, 0x00, 0x00, 0x00, 0x80 };
            // [1] = Code Flash Info (part 2)
            AreaInfo1 = new byte[] { 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x1F, 0xFF, 0xFF, 0x00, 0x00, 0x80, 0x00, 0x00, 0x00, 0x00, 0x80 };
            // [2] = Data-Flash Info
            AreaInfo2 = new byte[] { 0x01, 0x40, 0x10, 0x00, 0x00, 0x40, 0x10, 0xFF, 0xFF, 0x00, 0x00, 0x00, 0x40, 0x00, 0x00, 0x00, 0x04 };
            // [3] = Config-Flash Info
            AreaInfo3 = new byte[] { 0x02, 0x01, 0x00, 0xA1, 0x00, 0x01, 0x00, 0xA1, 0x7F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x10 };
            
            // Factory setting, value maybe changed at runtime
            MaxBaudRate = BaudRates.At3000000;
            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // because the ID is computed from their values at this point; changing any of them
            // later leaves DriverId unchanged.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Data programming only for User area (Code Flash, Data Flash) and Configuration area";
            FootNotes = "Support for Renesas Synergy microcontroller based on ARM(R) Cortex(R)-Mx core.\r\n" +
                        "\nPlease note the following:\n" +
                        "* The Option-Setting Memory is allocated to the configuration area and the program flash area (0x400 - 0x43B).\r\n" +
                        "  Include these settings in the HEX data file(s). Reserved bits must be set to \"1\".\r\n" +
                        "  Prepare these settings carefully. When writing wrong data the device will not work anymore!\r\n" +
                        "* If the device is password protected and \"Mass Erase\" is enabled, the algorithm will erase all User and \r\n" +
                        "  Config area, provided that, this feature is not disabled by the device configuration.\r\n" +
                        "* Security Provisioning is not supported.\n" +
                        "* Reading of password protected devices is not supported.";

            // Each entry is a pin that GetRealPinName labels; every entry except EX2, EX7 and EX8
            // carries the "&SKIP" suffix, and those three are labelled there as the MD, RXD and
            // TXD pins.
            PinResourceFilter = new string[] { "EX1&SKIP", "EX2", "EX3&SKIP", "EX4&SKIP", "EX7", "EX8", "EX9&SKIP", "EX10&SKIP", "EX11&SKIP", "EX17&SKIP"};

            // Init converts this to an integer and stores it in Parameters.JobProcess;
            // AlgoRtcR7FsErase.Run erases only when that integer is 0.
            JobProcessEnum = JobProgVerifyProcess.ProgrammingVerify;
            JobBceProcessEnum = JobBceProcessErase.Erase;
            AlgoVersioning = new AlgoVersioning("MB_2_V01", "1.7.0.0");
            AlgoPerformance = new AlgoPerformance();
        }
        #endregion

        #region Algo Parameters
        // Algo Specific
        [ConfigurableAttribute(displayName: "Synergy Chip ID - Byte Array ", access: ConfigurationAccess.Default, description: "12 bytes of signature", presentation: ConfigurationPresentation.ShowOneLineWithIndex)]
        public byte[] DevSignature { get; set; }

        /// <summary>
        /// Init places AreaInfo0 to AreaInfo3 at indexes 0 to 3 of AreaInfo, so the digit in each
        /// name is the area number the ID check compares against.
        /// </summary>
        [ConfigurableAttribute(displayName: "Synergy Area Info0 - Byte Array ", access: ConfigurationAccess.Default, description: "17 bytes of info 0 ", presentation: ConfigurationPresentation.ShowOneLineWithIndex)]
        public byte[] AreaInfo0 { get; set; }
        [ConfigurableAttribute(displayName: "Synergy Area Info1 - Byte Array ", access: ConfigurationAccess.Default, description: "17 bytes of info 1 ", presentation: ConfigurationPresentation.ShowOneLineWithIndex)]
        public byte[] AreaInfo1 { get; set; }
        [ConfigurableAttribute(displayName: "Synergy Area Info2 - Byte Array ", access: ConfigurationAccess.Default, description: "17 bytes of info 2 ", presentation: ConfigurationPresentation.ShowOneLineWithIndex)]
        public byte[] AreaInfo2 { get; set; }
        [ConfigurableAttribute(displayName: "Synergy Area Info3 - Byte Array ", access: ConfigurationAccess.Default, description: "17 bytes of info 3 ", presentation: ConfigurationPresentation.ShowOneLineWithIndex)]
        public byte[] AreaInfo3 { get; set; }
        [ConfigurableAttribute(displayName: "UART interface - Baud rate", access: ConfigurationAccess.Default, description: "Baud rate")]
        public BaudRates MaxBaudRate { get; set; }
        /// <summary>
        /// Holds references to the four AreaInfoN arrays, not copies, so a later change to an
        /// AreaInfoN array's contents also shows up here and in Parameters.
        /// </summary>
        public byte[][] AreaInfo { get; set; }
        /// <summary>
        /// Shared by every operation Init creates; its LoadType, JobProcess and IsAlreadyErased
        /// values are changed at run time by Put and AlgoRtcR7FsEnterMode and read by
        /// AlgoRtcR7FsErase.
        /// </summary>
        public R7FSParameters Parameters { get; set; }

        /// <summary>
        /// These four regions are assigned in Init; UserCodeFlash1 stays null on S1Series devices,
        /// where area 1 becomes the data flash instead.
        /// </summary>
        [MemoryRegion("Synergy")]
        public MemoryRegionV4 UserCodeFlash0 { get; set; }
        [MemoryRegion("Synergy")]
        public MemoryRegionV4 UserCodeFlash1 { get; set; }
        [MemoryRegion("Synergy")]
        public MemoryRegionV4 UserDataFlash { get; set; }
        [MemoryRegion("Synergy")]
        public MemoryRegionV4 ConfigArea { get; set; }
        #endregion

        /// <summary>
        /// Turns a pin ID into a display label; an ID not listed here, including null, falls to the
        /// default branch and is returned unchanged.
        /// </summary>
        public override string GetRealPinName(string inPin)
        {
            String realName = inPin;
            switch (inPin)
            {
                case "EX1": realName = "EX1 - RST pin";
                            break;
                case "EX2": realName = "EX2 - MD pin";
                            break;
                case "EX3": realName = "EX3 - not used";
                            break;
                case "EX4": realName = "EX4 - not used";
                            break;
                case "EX7": realName = "EX7 - RXD pin";
                            break;
                case "EX8": realName = "EX8 - TXD pin";
                            break;
                case "EX9": realName = "EX9 - SWDIO";
                            break;
                case "EX10": realName = "EX10 - balance pin";
                            break;
                case "EX11": realName = "EX11 - balance pin";
                            break;
                case "EX17": realName = "EX17 - SWCLK";
                            break;
                default: break;
            }
            return realName;
        }

        /// <summary>
        /// Order matters: AreaInfo must be filled before Parameters captures it, and Parameters
        /// must exist before any operation is constructed, because each operation stores that one
        /// instance.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            AreaInfo = new byte[4][];
            AreaInfo[0] = AreaInfo0;
            AreaInfo[1] = AreaInfo1;
            AreaInfo[2] = AreaInfo2;
            AreaInfo[3] = AreaInfo3;

            // Algo parameters
            Parameters = new R7FSParameters
                         {
                             DutId = DutId,
                             JobProcess = Convert.ToInt32(JobProcessEnum),
                             DevSignature = DevSignature,
                             AreaInfo = AreaInfo,
                             MaxBaudRate = MaxBaudRate,
                             AlgoUartDesignSynergy = new AlgoUartDesignSynergy.AlgoUartDesignSynergy(FpgaApi)
                         };

            // Power Up
            PowerUp = new AlgoRtcR7FsPowerUpOperation(FpgaApi, Parameters);

            // Enter Serial programming Mode
            PreRegionOperations.Add(new AlgoRtcR7FsEnterMode(FpgaApi, Parameters));

            // ID Code Check
            PreRegionOperations.Add(new AlgoRtcR7FsIdCheckOperation(FpgaApi, Parameters));

            // Erase operation to be performed before read/write to
            // ensure that we starts with fresh device
            EraseOperation = new AlgoRtcR7FsErase(FpgaApi, Parameters);

            // Get User Code Flash Parameters
            byte areaId = 0;
            // Area 0 is the first code flash on every device type; the value read at WAU_OFFSET
            // becomes both the slot size and the block size of the region.
            long baseAddress = Parameters.GetAreaParameter(areaId, AreaConstants.SAD_OFFSET);
            ulong endAddress = Parameters.GetAreaParameter(areaId, AreaConstants.EAD_OFFSET);
            long eraseSize = Parameters.GetAreaParameter(areaId, AreaConstants.WAU_OFFSET);
            long blockSize = eraseSize;
            // Slots are the inclusive span divided by the unit, e.g. start 0x0, end 0x1FFFF and
            // unit 0x2000 give 0x20000 / 0x2000 = 16; integer division drops any remainder.
            long slotCount = ((long)endAddress - baseAddress + 1) / eraseSize;
            IDictionary<string, string> props = new Dictionary<string, string>();
            // The two code flash regions share this one dictionary; the data flash and config
            // regions get their own.
            props.Add("IsDataAlgoBound", "true");

            // MEMORY REGION IN CHIP - USER Code Flash
            UserCodeFlash0 = new MemoryRegionV4("User Code Flash Memory", slotCount, eraseSize, 0, 0xFF, blockSize, false, baseAddress, props);
            MemoryRegions.Add(UserCodeFlash0);

            // MEMORY REGION IN CHIP - USER Code Flash #2 (AREA 1)
            areaId += 1;
            // For any device type other than S1Series, area 1 becomes a second code flash region
            // and areaId moves on to 2; on S1Series area 1 is read below as data flash, so every
            // later area number shifts down by one.
            if (Parameters.DevSignature[SignatureConstants.TypOffset] != (byte)SynergyFamily.S1Series)
            {
                baseAddress = Parameters.GetAreaParameter(areaId, AreaConstants.SAD_OFFSET);
                endAddress = Parameters.GetAreaParameter(areaId, AreaConstants.EAD_OFFSET);
                // This divides by eraseSize taken from area 0, not a unit read from area 1, so
                // both code regions and their operations use the same slot size.
                slotCount = ((long)endAddress - baseAddress + 1) / eraseSize;
                UserCodeFlash1 = new MemoryRegionV4("User Code Flash Memory - Part 2", slotCount, eraseSize, 0, 0xFF, blockSize, false, baseAddress, props);
                MemoryRegions.Add(UserCodeFlash1);
                areaId += 1;
            }

            // MEMORY REGION IN CHIP - USER Data Flash
            baseAddress = Parameters.GetAreaParameter(areaId, AreaConstants.SAD_OFFSET);
            endAddress = Parameters.GetAreaParameter(areaId, AreaConstants.EAD_OFFSET);
            // Data flash reads its own unit, which is used as slot size, block size and the size
            // handed to its operations.
            long dataEraseSize = Parameters.GetAreaParameter(areaId, AreaConstants.WAU_OFFSET);
            slotCount = ((long)endAddress - baseAddress + 1)/dataEraseSize;
            IDictionary<string, string> props1 = new Dictionary<string, string>();
            props1.Add("IsDataAlgoBound", "true");
            UserDataFlash = new MemoryRegionV4("User Data Flash Memory", slotCount, dataEraseSize, 0, 0xFF, dataEraseSize, false, baseAddress, props1);
            MemoryRegions.Add(UserDataFlash);

            // MEMORY REGION IN CHIP - User Configuration
            areaId += 1;
            baseAddress = Parameters.GetAreaParameter(areaId, AreaConstants.SAD_OFFSET);
            endAddress = Parameters.GetAreaParameter(areaId, AreaConstants.EAD_OFFSET);
            long configEraseSize = Parameters.GetAreaParameter(areaId, AreaConstants.WAU_OFFSET);
            slotCount = ((long)endAddress - baseAddress + 1) / configEraseSize;
            IDictionary<string, string> props2 = new Dictionary<string, string>();
            props2.Add("IsDataAlgoBound", "true");
            ConfigArea = new MemoryRegionV4("Flash Configuration area", slotCount, configEraseSize, 0, 0xFF, configEraseSize, false, baseAddress, props2);
            MemoryRegions.Add(ConfigArea);

            // Operations on USER Code Flash
            ((MemoryRegionV3)UserCodeFlash0).Operations.Add(new AlgoRtcR7FsWriteOperation(FpgaApi, Parameters, eraseSize));
            ((MemoryRegionV3)UserCodeFlash0).Operations.Add(new AlgoRtcR7FsReadOperation(FpgaApi, Parameters, eraseSize));
            ((MemoryRegionV3)UserCodeFlash0).Operations.Add(new AlgoRtcR7FsVerifyOperation(FpgaApi, Parameters, eraseSize));

            // Must use the same condition as the region creation above: UserCodeFlash1 is null on
            // S1Series and reading its Operations would throw. Every region gets write, read and
            // verify in that order, each built with the same size used for that region's slots.
            if (Parameters.DevSignature[SignatureConstants.TypOffset] != (byte)SynergyFamily.S1Series)
            {
                // Operations on USER Code Flash #2
                ((MemoryRegionV3)UserCodeFlash1).Operations.Add(new AlgoRtcR7FsWriteOperation(FpgaApi, Parameters, eraseSize));
                ((MemoryRegionV3)UserCodeFlash1).Operations.Add(new AlgoRtcR7FsReadOperation(FpgaApi, Parameters, eraseSize));
                ((MemoryRegionV3)UserCodeFlash1).Operations.Add(new AlgoRtcR7FsVerifyOperation(FpgaApi, Parameters, eraseSize));
            }

            // Operations on USER Data Flash
            ((MemoryRegionV3)UserDataFlash).Operations.Add(new AlgoRtcR7FsWriteOperation(FpgaApi, Parameters, dataEraseSize));
            ((MemoryRegionV3)UserDataFlash).Operations.Add(new AlgoRtcR7FsReadOperation(FpgaApi, Parameters, dataEraseSize));
            ((MemoryRegionV3)UserDataFlash).Operations.Add(new AlgoRtcR7FsVerifyOperation(FpgaApi, Parameters, dataEraseSize));

            // Operations on User Flash Configuration area
            ((MemoryRegionV3)ConfigArea).Operations.Add(new AlgoRtcR7FsWriteOperation(FpgaApi, Parameters, configEraseSize));
            ((MemoryRegionV3)ConfigArea).Operations.Add(new AlgoRtcR7FsReadOperation(FpgaApi, Parameters, configEraseSize));
            ((MemoryRegionV3)ConfigArea).Operations.Add(new AlgoRtcR7FsVerifyOperation(FpgaApi, Parameters, configEraseSize));

            // Power Down
            PowerDown = new AlgoRtcR7FsPowerDownOperation(FpgaApi);

        }


        /// <summary>
        /// S1Series devices always return false here; every other type uses the base test.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return (Parameters.DevSignature[SignatureConstants.TypOffset] == (byte)SynergyFamily.S1Series) ? false : base.DoContinuityTest();
        }


        /// <summary>
        /// For S1Series the socket counts as empty only if the chip fails to answer: power up, try
        /// Setup at 9600 baud with argument 3, and report empty when that result is not STATUS_OK.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            if ( Parameters.DevSignature[SignatureConstants.TypOffset] != (byte)SynergyFamily.S1Series)
                return base.DoEmptySocketTest();

            // Builds its own command object on the shared Parameters, separate from those held by
            // the pipeline operations.
            AlgoRtcR7FsUartCommands commands = new AlgoRtcR7FsUartCommands(FpgaApi, Parameters);
            Logger.Info(String.Format(" *** Dut {0}: ALGO-EST - Start*** ", DutId));

            bool isBoardEmpty = false;
            // PowerUp resets the chip before the Setup attempt, and PowerDown runs on both Setup
            // outcomes before the result is returned.
            PowerUp.Run();
            if( R7FSxStatusCode.STATUS_OK != commands.Setup(BaudRates.Default9600, 3) )
            {
                isBoardEmpty = true;
            }
            PowerDown.Run();
            Logger.Info(String.Format(" *** Dut {0}: ALGO-EST - End, --- >>> Result {1}  <<< --- *** ", DutId, isBoardEmpty));
            return isBoardEmpty;
        }

        /// <summary>
        /// Only the exact strings "algo_read" and "algo_lfm" are handled; any other text, including
        /// null, returns "unknown command" and leaves Parameters untouched.
        /// </summary>
        public override string Put(string cmd)
        {
            Logger.Info(String.Format("Dut {0}: Renesas Synergy --> Put(string cmd) is called with: '{1}'", DutId, cmd));
            string ret = "unknown command";

            // RENESAS USB Merge 'algo_read'
            if (cmd == "algo_read")
            {
                Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                // A non-default LoadType makes AlgoRtcR7FsEnterMode skip mass erase and makes
                // AlgoRtcR7FsErase return early; with JobProcess 255 the erase is skipped too.
                // Nothing here resets these values, so they stay on the shared Parameters after
                // the call.
                Parameters.LoadType = R7FSParameters.LoadOperationFlag.ReadFromDevice;
                Parameters.JobProcess = 255;    // Neither resize RAM-Area nor erase nor write(program)
                ret = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            // RENESAS USB ALGO Load from Master
            if (cmd == "algo_lfm")
            {
                Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                // Same settings as "algo_read" except for the LoadType value.
                Parameters.LoadType = R7FSParameters.LoadOperationFlag.LoadFromMaster;
                Parameters.JobProcess = 255;    // Neither resize RAM-Area nor erase nor write(program)
                ret = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            return ret;
        }

        /// <summary>
        /// Always returns the same fixed JSON, {"Count":1,"StorageSignature":{},"Adapters":{}},
        /// since both inner anonymous objects have no members.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var storSignature = new { };
            var storAdapters = new { };

            var jsonInfo = new { Count = 1, StorageSignature = storSignature, Adapters = storAdapters };
            return JsonConvert.SerializeObject(jsonInfo);
        }
    }
}
