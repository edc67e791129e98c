// Stand-in for the Viper host's driver interface (AlbeRo.Viper.DriverInterface.Driver):
// the contracts a driver plug-in implements and the attributes it is described by,
// with only the members that the driver and the host's part (the example) call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    public enum ConfigurationAccess { Default, Read, ReadProtect, ReadWrite, ReadRun, ReadAdvanced, UIListSingle }

    public enum ConfigurationPresentation { Default, Combo, Textbox, ShowOneLineWithIndex }

    public enum DriverReleaseStatus { Development, Production }

    [Flags]
    public enum DriverFamilyFlag { Standard = 1, FoundationAlgorithm = 2, Micro = 4 }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(ConfigurationAccess access) { }

        public ConfigurableAttribute(string displayName, ConfigurationAccess access, string description,
            ConfigurationPresentation presentation = ConfigurationPresentation.Default) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string displayName, string description, Type values) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string group) { }
    }

    public class DeviceManufacturer
    {
        public DeviceManufacturer(string name, string identifier, ushort code)
        {
            Name = name;
            ManufacturerIdentifier = identifier;
        }

        public string Name { get; }
        public string ManufacturerIdentifier { get; }
    }

    public class DriverValidationError { }

    public class MemoryRange { }

    public delegate byte[] SentriXCallback(int dutId, string pluginId, string operation, byte[] input);

    public interface IDriverVersioning { }

    public interface IDriverPerformance { }

    public interface IOperation
    {
        string Name { get; }
        bool Validate(Collection<DriverValidationError> errors);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long Length { get; }
        byte[] Data { get; }
    }

    /// <summary>The host's slice: a buffer for slice number SliceOffset of the chip's address space.</summary>
    public class MultiSlice : IMultiSlice
    {
        public MultiSlice(long sliceOffset, byte[] data)
        {
            SliceOffset = sliceOffset;
            Data = data;
        }

        public long SliceOffset { get; }
        public long Length => Data.Length;
        public byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long SliceCount { get; }
        long SliceSizeBytes { get; }
        long MemoryMapOffset { get; }
    }

    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange();
    }

    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange();
    }

    public interface IDriverV3
    {
        void Init();
        IRun PowerUp { get; }
        IList<IRun> PreRegionOperations { get; }
        IRun EraseOperation { get; }
        IList<IMemoryRegion> MemoryRegions { get; }
        IRun PowerDown { get; }
        string Put(string cmd);
        string CollectDeviceInfo();
        string GetAlgorithmPackageFileName();
    }
}
