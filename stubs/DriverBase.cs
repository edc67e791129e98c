// Stand-in for the Viper host's driver base (AlbeRo.Viper.DriverBase.Driver):
// memory regions with the operations a driver hangs on them.
using System.Collections.Generic;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlbeRo.Viper.DriverBase.Driver
{
    public class MemoryRegionV3 : IMemoryRegion
    {
        public string Name { get; protected set; }
        public long SliceCount { get; protected set; }
        public long SliceSizeBytes { get; protected set; }
        public long MemoryMapOffset { get; protected set; }
        public IList<IOperation> Operations { get; } = new List<IOperation>();
    }

    public class MemoryRegionV4 : MemoryRegionV3
    {
        public MemoryRegionV4(string name, long sliceCount, long sliceSize, int? seedIndex, byte fillByte,
            long blockSize, bool notOptional, long baseAddress, IDictionary<string, string> properties)
        {
            Name = name;
            SliceCount = sliceCount;
            SliceSizeBytes = sliceSize;
            MemoryMapOffset = baseAddress;
        }
    }
}
