/*
 * Defines the job-selection enums and BaseAlgo. BaseAlgo is a device-support class built on
 * FpgaDesign that implements IDriverV3 with default device metadata, configuration properties and
 * overridable hooks. The constructor fills every default and derives DriverId. Init must then turn
 * the comma-separated adapter and part-name strings into lists. Derived classes fill the pre- and
 * post-operation lists and override Validate, Test and the Get/Put data hooks, most of which throw
 * or report failure here. ValidateOperations and HandDownStringCommand walk four operation lists
 * in one fixed order to combine their results.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

using AlbeRo.Logger;
using AlbeRo.Viper.Fpga;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;

using AlgoPhy;
using System.ComponentModel;

namespace AlgoBase
{
    /// <summary>
    /// Integer values matter here: IsSecurityProgrammingEnabled converts the selected job value
    /// with Convert.ToInt32, so renumbering members changes its result.
    /// </summary>
    public enum JobProgVerifyProcess
    {
        [Description("Program and Verify")]
        ProgrammingVerify = 0,
        [Description("Verify Only")]
        VerifyOnly = 1,
    }

    /// <summary>
    /// BlankCheckErase (3) equals Erase | BlankCheck numerically, though the type is not marked as
    /// flags; SmartErase (4) stands apart.
    /// </summary>
    public enum JobBceProcess
    {
        [Description("Disabled")]
        None = 0,
        [Description("Erase only")]
        Erase = 1,
        [Description("Blank Check only")]
        BlankCheck = 2,
        [Description("Erase and Blank Check")]
        BlankCheckErase = 3,
        [Description("Smart Erase")]
        SmartErase = 4
    }

    /// <summary>
    /// Uses the same values as the first two members of JobBceProcess, so a value cast between the
    /// two enums keeps its meaning.
    /// </summary>
    public enum JobBceProcessErase
    {
        [Description("Disabled")]
        None = 0,
        [Description("Erase only")]
        Erase = 1,
    }

    /// <summary>
    /// The only member is None, which the constructor selects for JobSecureProcessEnum.
    /// </summary>
    public enum JobSecureProcess
    {
        [Description("No Secure Verify for this device")]
        None = 0,
    }

    /// <summary>
    /// Public properties without XmlIgnore round-trip through XML serialization. The ignored ones
    /// hold runtime objects or lists derived from strings, and they must be rebuilt after loading,
    /// as Init does for AdapterIds and PartNames.
    /// </summary>
    [Serializable]
    public class BaseAlgo : FpgaDesign, IDriverV3
    {
        /// <summary>
        /// Static, so one logger is shared by every instance and derived class; Put writes through
        /// it.
        /// </summary>
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        #region IDriver Members

        /// <summary>
        /// These backing fields let Name and Keywords report an empty string instead of null.
        /// </summary>
        private string _name;
        private string _keywords;


        [Configurable("Name ", ConfigurationAccess.Read, "A name for this support - standard or project specific")]
        public string Name { get { return _name == null ? string.Empty : _name; } set { _name = value; } }

        [Configurable("Key words for this support ", ConfigurationAccess.Read, "Add all keyword tags here for easier searching")]
        public string Keywords { get { return _keywords == null ? string.Empty : _keywords; } set { _keywords = value; } }

        [Configurable("Device Foot Notes", ConfigurationAccess.Read, "Support Information")]
        public string FootNotes { get; set; }

        [Configurable("Northwind Devices DID ", ConfigurationAccess.Read, "Unique Northwind Devices device ID from SEMI or Agiloft")]
        public UInt32 DeviceId { get; set; }

        /// <summary>
        /// Set by the constructor from CalculateDriverId. Assigning DeviceId, Version,
        /// AlgoTypeVersion or AlgoFlavor later does not update it.
        /// </summary>
        [Configurable("Unique ID for this Algo", ConfigurationAccess.ReadProtect, "ID based on DeviceID and Algo Version ")]
        public UInt64 DriverId { get; set; }

        [Configurable("Adapter ID:", ConfigurationAccess.ReadWrite, "Initial Adapter ID - Set to zero will enforce the customer to pick an adapter")]
        public UInt32 AdapterId { get; set; }


        [Configurable("Adapter List String:", ConfigurationAccess.Read, "Create a comma separated string with all the available adapters")]
        public string AdapterListString { get; set; }

        /// <summary>
        /// Parsed by Init from AdapterListString. It stays null until Init runs, since the
        /// constructor does not set it.
        /// </summary>
        [XmlIgnore] public List<UInt32> AdapterIds { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)] public UInt32 AlgoTypeVersion { get; set; }

        [Configurable("Version - Minor Algo Version", ConfigurationAccess.ReadWrite, "This is the middle version number")]
        public UInt32 Version { get; set; }

        [Configurable("Algo Version - Flavor Version", ConfigurationAccess.ReadRun, "Use this version for custom configuration of an existing generic support")]
        public UInt32 AlgoFlavor { get; set; }

        [Configurable("Algorithm Release Status", ConfigurationAccess.ReadProtect, "Algorithm Release status")]
        public DriverReleaseStatus ReleaseStatus { get; set; }

        [Configurable("Algorithm Release Status", ConfigurationAccess.ReadWrite, "Algorithm Release Status")]
        public DriverFamilyFlag FamilyFlag { get; set; }

        [Configurable("Device Manufacturer:", ConfigurationAccess.Read, "Semiconductor Vendor", ConfigurationPresentation.Combo)]
        public DeviceManufacturer Manufacturer { get; set; }

        [Configurable(ConfigurationAccess.Read)] public string DeviceMenuName { get; set; }

        [Configurable("Part Names String:", ConfigurationAccess.Read, "Create a comma separated string with all the available part names")]
        public string PartNamesString { get; set; }

        /// <summary>
        /// Parsed by Init from PartNamesString. It stays null until Init runs.
        /// </summary>
        [XmlIgnore] public List<string> PartNames { get; set; }

        [Configurable(ConfigurationAccess.Read)] public string DevicePackage { get; set; }

        [Configurable(ConfigurationAccess.Read)] public string MemorySize { get; set; }

        [Configurable(ConfigurationAccess.ReadWrite)] public String DriverFeature { get; set; }

        [Configurable("Device Chip ID - Byte Array ", ConfigurationAccess.Read, "Defined by Algo in HEX", ConfigurationPresentation.Textbox)]
        public byte[] ChipId { get; set; }

        [XmlIgnore] public bool IsInitialized { get; set; }

        [Configurable("Number of Pages", ConfigurationAccess.Read, "Number of Pages that can be programmed.")]
        public Int64 NumUserPages { get; set; }

        [Configurable(ConfigurationAccess.Read)] public byte AddressCount { get; set; }

        [Configurable(ConfigurationAccess.Read)] public byte DevAddressBitsInSlaveAddress { get; set; }

        [Configurable(ConfigurationAccess.ReadAdvanced)] public Int64 InitTimeoutMs { get; set; }

        [Configurable(ConfigurationAccess.ReadAdvanced)] public UInt32 BusyTimeoutMs { get; set; }

        [Configurable(ConfigurationAccess.Read)] public UInt32 PageProgDelay { get; set; }

        [Configurable(ConfigurationAccess.Read)] public UInt32 PageReadDelay { get; set; }

        [Configurable(ConfigurationAccess.ReadAdvanced)] public VoltageLevels IoVoltageLevels { get; set; }

        [XmlIgnore] public IDriverVersioning AlgoVersioning { get; set; }

        [XmlIgnore] public IDriverPerformance AlgoPerformance { get; set; }

        [XmlIgnore] public IRun PowerUp { get; set; }

        /// <summary>
        /// The constructor starts the four pre and post lists empty, so derived classes can append
        /// without null checks. ValidateOperations and HandDownStringCommand take lists of this
        /// shape in the order pre, preSet2, post, postSet2.
        /// </summary>
        [XmlIgnore] public IList<IRun> PreRegionOperations { get; set; }

        [XmlIgnore] public IList<IRun> PreRegionOperationsSet2 { get; set; }

        [XmlIgnore] public IRun EraseOperation { get; set; }

        [XmlIgnore] public IList<IMemoryRegion> MemoryRegions { get; set; }

        [XmlIgnore] public IList<MemoryRange> MemoryRanges { get; set; }

        [XmlIgnore] public IList<IRun> PostRegionOperations { get; set; }

        [XmlIgnore] public IList<IRun> PostRegionOperationsSet2 { get; set; }

        [XmlIgnore] public IRun PowerDown { get; set; }

        /// <summary>
        /// Typed as Enum so it can hold a value of any enum; the attribute's type argument names
        /// JobBceProcess as the expected one.
        /// </summary>
        [ProcessAttributes("BlankCheck/Erase Selection:", "It will enable or disable the BlankCheck or Erase operation", typeof(JobBceProcess))]
        public Enum JobBceProcessEnum { get; set; }

        public Enum JobSecureProcessEnum { get; set; }

        [ProcessAttributes("Job Process Selection:", "It will define the job type", typeof(JobProgVerifyProcess))]
        public Enum JobProcessEnum { get; set; }

        //if your hub is a pass-thru, put the command pins to be used in this list
        //arrays elements need to be in the same order  as your HUB's Connect method, i.e.
        //please DO NOT sort this list in any other way
        public virtual List<IPinResource> ContinuityPins
        {
            // Builds a new list on every read. List.Find yields null for a pin name that
            // InterposerPinResources lacks, so entries can be null.
            get
            {
                return new List<IPinResource>
                {
                    InterposerPinResources.Find(p => p.PinName == "EX3"),
                    InterposerPinResources.Find(p => p.PinName == "EX4")
                };
            }
        }

        public virtual bool IsSecurityProgrammingEnabled()
        {
            // True only when the selected job value converts to 2 or 3; ProgrammingVerify (0) and
            // VerifyOnly (1) both give false.
            return (Convert.ToInt32(JobProcessEnum) == 2
                || Convert.ToInt32(JobProcessEnum) == 3
              );

        }

        public event SentriXCallback SentrixProcessData;

        public Byte[] InvokeProvideChipData(int dutId, string pluginId, string operation, Byte[] input)
        {
            Byte[] item = null;
            // Copying the event delegate to a local first means an unsubscribe between the null
            // check and the call cannot turn the invocation into a null call. With several
            // subscribers, all run and the last one's return value is returned.
            SentriXCallback handler = SentrixProcessData;

            if (handler != null)
            {
                item = handler(dutId, pluginId, operation, input);
            }
            else
            {
                // Without a subscriber the method returns null after this console message, so
                // callers must handle a null result.
                System.Console.WriteLine(" ----> No Call Back method found  <------- ");
            }

            return item;
        }

        public string[] FileNameList { get; set; }

        public MemoryRegionV3 User { get; set; }
        #endregion
        /// <summary>
        /// XML loading needs this public parameterless constructor. The defaults it sets are then
        /// overwritten by any loaded property values.
        /// </summary>
        public BaseAlgo()
        {
            // Flags combine with bitwise OR, so the family carries both markers at once.
            FamilyFlag = DriverFamilyFlag.Standard | DriverFamilyFlag.FoundationAlgorithm;
            ReleaseStatus = DriverReleaseStatus.Development;
            PreRegionOperations = new List<IRun>();
            PreRegionOperationsSet2 = new List<IRun>();
            PostRegionOperations = new List<IRun>();
            PostRegionOperationsSet2 = new List<IRun>();
            MemoryRegions = new List<IMemoryRegion>();

            Name = "Standard Microcontroller support";
            Keywords = " ";
            AlgoTypeVersion = 0;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 0x7B7F;
            MemorySize = "64-kbit";
            Manufacturer = new DeviceManufacturer("Northwind Devices", "DIO", 0x70);
            Keywords = "Dummy Micro Algo - Algo Version 3";
            DeviceMenuName = "Base Micro Blaze Algo";
            DevicePackage = "LQFP100";
            AdapterListString = "140101";

            NumUserPages = 1;
            AddressCount = 1;
            ChipId = new byte[1] { 00 };
            IoVoltageLevels = VoltageLevels.V33;
            PartNamesString = "Basic I2C";
            // Computed from the four values assigned above, so those assignments must stay before
            // this line.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "Basic 25-July-2018 V 0.1.0 ";
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;
            IoVoltageLevels = VoltageLevels.V33;
            PinResourceFilter = new string[] { "EX1", "EX2", "EX3", "EX4", "EX7", "EX8", "EX9", "EX10", "EX11", "EX18&SKIP" };
            // These defaults give a program-and-verify job with erase and blank check disabled,
            // which IsSecurityProgrammingEnabled reports as false.
            JobProcessEnum = JobProgVerifyProcess.ProgrammingVerify;
            JobBceProcessEnum = JobBceProcess.None;
            JobSecureProcessEnum = JobSecureProcess.None;


            AlgoVersioning = new AlgoFoundation.AlgoVersioning();
            AlgoPerformance = new AlgoFoundation.AlgoPerformance();
            FileNameList = null;
        }

        /// <summary>
        /// Needs AdapterListString and PartNamesString already set. Calling it again rebuilds both
        /// lists from the current strings.
        /// </summary>
        public virtual void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
        }

        public virtual Boolean Validate(ref Collection<DriverValidationError> errors)
        {
            // The base returns false, so an algorithm that does not override it never passes
            // validation.
            return false;
        }

        public virtual Boolean Test(ref Collection<DriverValidationError> errors)
        {
            // Same default as Validate: false unless overridden.
            return false;
        }

        /// <summary>
        /// Called by Rosie FPGA driver when Put(CodeBlockRequest) is recieved. 
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns></returns>
        public virtual byte[] GetData(byte[] dat)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        ///  Called by Rosie FPGA driver when Get(CodeBlockRequest) is recieved. 
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns></returns>
        public virtual byte[] PutData(byte[] dat)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Handles Get commands from the OFELIA or GR.
        /// </summary>
        /// <param name="msg">The Get command.</param>
        /// <returns>String containing response from Get request</returns>
        /// <exception cref="NotSupportedException"></exception>
        public virtual string Get(string msg)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// This method is called by the operation control view, using the driver setting in the main screen drop down list.
        /// This string value reflect the actual operation that is happening in the background.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <returns></returns>
        public virtual string Put(string cmd)
        {
            // 'unknown command' is also the neutral reply HandDownStringCommand starts from, so a
            // non-overriding algorithm signals that it does not handle the command.
            Logger.Info("Dut {0}: BasicAlgo --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            return "unknown command";
        }

        public virtual string CollectDeviceInfo()
        {
            // Throws unless a derived class overrides it.
            throw new System.NotSupportedException();
        }

        public string GetAlgorithmPackageFileName()
        {
            // d2 pads each version field to at least two digits, and hyphens and spaces from every
            // part are replaced after formatting. With DeviceId 1234, AlgoTypeVersion 0, Version
            // 1, AlgoFlavor 0, identifier ABC, menu name My Menu and package QFN-32, the result is
            // L1234_V000100_ABC_My_Menu_QFN_32.algpkg. DeviceId prints in decimal, and
            // Manufacturer must not be null.
            return string.Format(@"L{0}_V{1:d2}{2:d2}{3:d2}_{4}_{5}_{6}.algpkg",
                DeviceId, AlgoTypeVersion, Version, AlgoFlavor, Manufacturer.ManufacturerIdentifier, DeviceMenuName, DevicePackage)
                .Replace(@"-", @"_")
                .Replace(@" ", @"_");
        }

        public List<UInt32> CreateAdapterListFromAdapterString(string adapterListString)
        {
            string[] individualAdapterIds = new string[0];

            // Null or empty input leaves the array empty, so the method returns an empty list
            // instead of throwing.
            if (!string.IsNullOrEmpty(adapterListString))
            {
                individualAdapterIds = adapterListString.Split(',');
            }

            List<UInt32> _adapterIds = new List<uint>();

            int count = individualAdapterIds.Length;
            for (int i = 0; i < count; i++)
            {
                // Entries are not trimmed, and only entries of exactly six characters that are all
                // digits pass. So "140101, 140102,1401" yields just 140101. Other entries are
                // dropped silently, and duplicates are kept.
                if (individualAdapterIds[i].Length == 6 && individualAdapterIds[i].All(char.IsDigit))
                {
                    UInt32 adapterId = Convert.ToUInt32(individualAdapterIds[i], 10);
                    _adapterIds.Add(adapterId);
                }
            }
            return _adapterIds;
        }

        public List<string> CreatePartNamesListFromPartNamesString(string partNamesString)
        {
            string[] individualPartNames = new string[0];

            // Null or empty input gives an empty list.
            if (!string.IsNullOrEmpty(partNamesString))
            {
                // There is no trimming or filtering: "A, B,,C" gives "A", " B", an empty name and
                // "C".
                individualPartNames = partNamesString.Split(',');
            }

            List<string> _partNames = new List<string>();

            int count = individualPartNames.Length;
            for (int i = 0; i < count; i++)
            {
                _partNames.Add(individualPartNames[i]);
            }
            return _partNames;
        }

        public bool ValidateOperations(ref Collection<DriverValidationError> errors,
                                            IList<IRun> pre, IList<IRun> preSet2, IList<IRun> post, IList<IRun> postSet2)
        {
            // Each operation is validated even after a failure, so errors collects messages from
            // every list, not just the first failing one. Empty lists pass, and a null list
            // throws.
            bool isSuccessful = true;

            int count = pre.Count;
            for (int i = 0; i < count; i++)
            {
                if (!pre[i].Validate(errors))
                {
                    isSuccessful = false;
                }
            }

            count = preSet2.Count;
            for (int i = 0; i < count; i++)
            {
                if (!preSet2[i].Validate(errors))
                {
                    isSuccessful = false;
                }
            }

            count = post.Count;
            for (int i = 0; i < count; i++)
            {
                if (!post[i].Validate(errors))
                {
                    isSuccessful = false;
                }
            }

            count = postSet2.Count;
            for (int i = 0; i < count; i++)
            {
                if (!postSet2[i].Validate(errors))
                {
                    isSuccessful = false;
                }
            }

            return isSuccessful;
        }

        public string HandDownStringCommand(string cmd, IList<IRun> pre, IList<IRun> preSet2, IList<IRun> post, IList<IRun> postSet2)
        {
            // The result starts neutral. An "ok" upgrades it only while it is still neutral, a
            // "fail" overrides anything, and any other reply is ignored.
            string response = "unknown command";

            int count = pre.Count();
            // Each loop condition tests for fail, so a fail stops both the current list and every
            // later list. Example: pre replies unknown then ok, and preSet2 replies fail; no post
            // operation is called, and the result is fail.
            for (int i = 0; i < count && response != "fail"; i++)
            {
                string currentResponse = pre[i].Put(cmd);
                switch (currentResponse)
                {
                    case "ok":
                        if (response == "unknown command")
                        {
                            response = "ok";
                        }
                        break;

                    case "fail":
                        response = "fail";
                        break;
                }
            }

            count = preSet2.Count();
            for (int i = 0; i < count && response != "fail"; i++)
            {
                string currentResponse = preSet2[i].Put(cmd);
                switch (currentResponse)
                {
                    case "ok":
                        if (response == "unknown command")
                        {
                            response = "ok";
                        }
                        break;

                    case "fail":
                        response = "fail";
                        break;
                }
            }


            // The same rules apply as for the pre lists. Because the lists run in the fixed order
            // pre, preSet2, post, postSet2, that order decides which operations still receive the
            // command after a fail.
            count = post.Count();
            for (int i = 0; i < count && response != "fail"; i++)
            {
                string currentResponse = post[i].Put(cmd);
                switch (currentResponse)
                {
                    case "ok":
                        if (response == "unknown command")
                        {
                            response = "ok";
                        }
                        break;

                    case "fail":
                        response = "fail";
                        break;
                    default:
                        //do nothing and don't override a fail
                        break;
                }
            }

            count = postSet2.Count();
            for (int i = 0; i < count && response != "fail"; i++)
            {
                string currentResponse = postSet2[i].Put(cmd);
                switch (currentResponse)
                {
                    case "ok":
                        if (response == "unknown command")
                        {
                            response = "ok";
                        }
                        break;

                    case "fail":
                        response = "fail";
                        break;
                    default:
                        //do nothing and don't override a fail
                        break;
                }
            }
            // Empty lists, or operations that never reply ok or fail, give "unknown command".
            return response;
        }

        public ulong CalculateDriverId(uint deviceId, uint version, uint algoTypeVersion, uint algoFlavour)
        {
            // Packs the fields by shifting: deviceId from bit 40, version from bit 32,
            // algoTypeVersion from bit 20, algoFlavour from bit 8, and the low byte stays zero.
            // Example: 1, 2, 3, 4 give 0x10200300400. Fields are added, not masked, so a version
            // above 255, or an algoTypeVersion or algoFlavour above 4095, spills into the next
            // field, and deviceId bits above 24 are shifted out.
            return ((ulong)deviceId << 40) + ((ulong)version << 32) + ((ulong)algoTypeVersion << 20) + ((ulong)algoFlavour << 8);
        }
    }
}
