// The programmer host's part for the R7FS5D97E driver, on the stand-in hardware and chip
// of stubs/: it starts the driver, programs, verifies and reads back the given data files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;
using AlgoRtcR7Fs;
using ViperExceptions;

public static class Program
{
    private const string Usage =
        "usage: R7FsHost.exe [options] FILE[@ADDRESS]...\n" +
        "  --out FILE          file for the data read back (default: readback.bin)\n" +
        "  --chip-id HEX32     the chip's 16-byte ID code (a protected chip)\n" +
        "  --password HEX32    the password sent for ID authentication\n" +
        "  --mass-erase        erase a protected chip with the mass erase key\n" +
        "  --read-only         read the files' address ranges only (Put \"algo_read\")\n" +
        "  --empty-socket      no chip in the socket\n" +
        "  --fail-pin EXn      a pin that fails the continuity test";

    public static int Main(string[] args)
    {
        string output = "readback.bin";
        byte[] chipId = null, password = null;
        bool massErase = false, readOnly = false, emptySocket = false;
        var failingPins = new List<string>();
        var files = new List<KeyValuePair<long, byte[]>>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--out": output = args[++i]; break;
                case "--chip-id": chipId = Hex(args[++i]); break;
                case "--password": password = Hex(args[++i]); break;
                case "--mass-erase": massErase = true; break;
                case "--read-only": readOnly = true; break;
                case "--empty-socket": emptySocket = true; break;
                case "--fail-pin": failingPins.Add(args[++i]); break;
                default:
                    string[] parts = args[i].Split('@');
                    long address = parts.Length > 1 ? Convert.ToInt64(parts[1], 16) : 0;
                    files.Add(new KeyValuePair<long, byte[]>(address, File.ReadAllBytes(parts[0])));
                    break;
            }
        }
        if (files.Count == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var hardware = new ProgrammerHardware(emptySocket ? null : new R7FS5D97EChip(chipId));
        hardware.FailingPins.UnionWith(failingPins);
        var dut = new Dut(1, hardware);
        var driver = new AlgoRtcR7Fs.AlgoRtcR7Fs();
        try
        {
            driver.InitDut(hardware, driver.ConstructHardwareControl(hardware), dut, dut);
            driver.Init();
            Console.WriteLine("Package file: " + driver.GetAlgorithmPackageFileName());
            Console.WriteLine("Device info: " + driver.CollectDeviceInfo());
            var enterMode = (AlgoRtcR7FsEnterMode)driver.PreRegionOperations[0];
            enterMode.PasswordValue = password ?? enterMode.PasswordValue;
            enterMode.MassEraseSelection = massErase ? SynergyFeatureSelection.Enable : SynergyFeatureSelection.Disable;
            if (readOnly)
                Console.WriteLine("Put(algo_read): " + driver.Put("algo_read"));

            driver.DoContinuityTest();
            Console.WriteLine("Continuity test: ok");
            if (driver.DoEmptySocketTest())
            {
                Console.WriteLine("Empty socket: no device in the socket");
                return 3;
            }
            Run(driver.PowerUp);
            try
            {
                foreach (IRun operation in driver.PreRegionOperations)
                    Run(operation);
                if (!readOnly)
                    Run(driver.EraseOperation);
                using (var readBack = File.Create(output))
                {
                    foreach (var file in files)
                        ProcessData(driver, file.Key, file.Value, readOnly, readBack);
                }
                Console.WriteLine("Read back into " + output);
            }
            finally
            {
                Run(driver.PowerDown);
            }
            return 0;
        }
        catch (ViperException e)
        {
            Console.WriteLine("FAILED: {0}: {1}", e.ErrorCode, e.Message);
            return 1;
        }
    }

    private static void Run(IRun operation)
    {
        operation.Run();
        Console.WriteLine(operation.Name + ": ok");
    }

    // Hands the data on to the region operations, one region at a time, in whole slices.
    private static void ProcessData(AlgoRtcR7Fs.AlgoRtcR7Fs driver, long address, byte[] data, bool readOnly, Stream readBack)
    {
        long offset = 0;
        while (offset < data.Length)
        {
            long start = address + offset;
            var region = (MemoryRegionV3)driver.MemoryRegions.FirstOrDefault(r =>
                r.MemoryMapOffset <= start && start < r.MemoryMapOffset + r.SliceCount * r.SliceSizeBytes);
            if (region == null)
                throw new ViperException(ErrorCodes.InvalidPackageOrDevice, $"Address 0x{start:X8} is in no memory region.");
            long size = region.SliceSizeBytes;
            long first = (start - region.MemoryMapOffset) / size;
            long sliceAddress = region.MemoryMapOffset + first * size;
            long length = Math.Min(data.Length - offset, region.MemoryMapOffset + region.SliceCount * size - start);
            var buffer = Enumerable.Repeat((byte)0xFF, (int)((start - sliceAddress + length + size - 1) / size * size)).ToArray();
            Array.Copy(data, offset, buffer, start - sliceAddress, length);
            var slice = new MultiSlice(sliceAddress / size, buffer);
            var readSlice = new MultiSlice(sliceAddress / size, new byte[buffer.Length]);

            foreach (IOperation operation in region.Operations)
            {
                if (operation is IConsumeDataV3 consumer && !readOnly)
                {
                    consumer.BeginRange(region, first);
                    consumer.BeginWrite(slice);
                    consumer.EndWrite(slice);
                    consumer.EndRange();
                }
                else if (operation is IProduceDataV3 producer)
                {
                    producer.BeginRange(region, first);
                    producer.Read(readSlice);
                    producer.EndRange();
                    readBack.Write(readSlice.Data, (int)(start - sliceAddress), (int)length);
                }
                else
                {
                    continue;
                }
                Console.WriteLine($"{operation.Name} {region.Name} 0x{start:X8}-0x{start + length - 1:X8}: ok");
            }
            offset += length;
        }
    }

    private static byte[] Hex(string text) =>
        Enumerable.Range(0, text.Length / 2).Select(i => Convert.ToByte(text.Substring(2 * i, 2), 16)).ToArray();
}
