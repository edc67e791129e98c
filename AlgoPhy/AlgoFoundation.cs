using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    /// <summary>
    /// Version of an algorithm: the name of the MicroBlaze design it loads and the design's version.
    /// </summary>
    public class AlgoVersioning : IDriverVersioning
    {
        public AlgoVersioning() : this(string.Empty, string.Empty)
        {
        }

        public AlgoVersioning(string designName, string designVersion)
        {
            DesignName = designName;
            DesignVersion = designVersion;
        }

        public string DesignName { get; }
        public string DesignVersion { get; }
    }

    public class AlgoPerformance : IDriverPerformance
    {
    }

    public static class ManufacturerList
    {
        public static readonly DeviceManufacturer Renesas = new DeviceManufacturer("Renesas Electronics", "Renesas", 0x00);
    }
}
