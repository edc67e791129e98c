/*
 * Drives the R7FS5D97E algorithm driver the way its host does. Each test builds a fresh driver on
 * new programmer hardware and a chip model, runs Init, and then works only through the driver's
 * regions, operations and commands. Start powers up and runs every pre-region operation before any
 * region is used. Program, Read and Verify then pass MultiSlice buffers through region operations
 * 0, 1 and 2 in the order BeginRange, write or read, EndRange. Failures are checked by their
 * ViperException error codes and message text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Fpga;
using AlgoPhy;
using AlgoRtcR7Fs;
using ViperExceptions;
using Xunit;
using Driver = AlgoRtcR7Fs.AlgoRtcR7Fs;

// The driver as the host joins it, on the programmer hardware and chip stand-ins.
public class R7FsDriverTests
{
    /// <summary>
    /// Sixteen bytes from 0x10 to 0x1F. A chip built with them is protected and, in these tests,
    /// also accepts them as its password.
    /// </summary>
    private static readonly byte[] IdCode = Enumerable.Range(0x10, 16).Select(i => (byte)i).ToArray();
    private readonly R7FS5D97EChip _chip;
    private readonly ProgrammerHardware _hardware;
    private readonly Driver _driver = new Driver();

    /// <summary>
    /// The public constructor uses a chip built without an ID code, which the tests treat as
    /// unprotected; a null chip models an empty socket.
    /// </summary>
    public R7FsDriverTests() : this(new R7FS5D97EChip()) { }

    private R7FsDriverTests(R7FS5D97EChip chip)
    {
        _chip = chip;
        _hardware = new ProgrammerHardware(chip);
        var dut = new Dut(1, _hardware);
        _driver.InitDut(_hardware, _driver.ConstructHardwareControl(_hardware), dut, dut);
        _driver.Init();
    }

    private static R7FsDriverTests Protected() => new R7FsDriverTests(new R7FS5D97EChip(IdCode));

    /// <summary>
    /// Assumes the enter-mode operation is the first pre-region operation, so its password and
    /// mass-erase settings can be changed before Start.
    /// </summary>
    private AlgoRtcR7FsEnterMode EnterMode => (AlgoRtcR7FsEnterMode)_driver.PreRegionOperations[0];

    private void Start()
    {
        _driver.PowerUp.Run();
        foreach (IRun operation in _driver.PreRegionOperations)
            operation.Run();
    }

    private MemoryRegionV3 Region(int index) => (MemoryRegionV3)_driver.MemoryRegions[index];

    private void Consume(int region, int operation, long address, byte[] data)
    {
        var consumer = (IConsumeDataV3)Region(region).Operations[operation];
        // The slice index is the address divided by the slice size, for example 0x400 / 0x80 = 8
        // in region 0.
        var slice = new MultiSlice(address / Region(region).SliceSizeBytes, data);
        consumer.BeginRange(Region(region), 0);
        consumer.BeginWrite(slice);
        consumer.EndWrite(slice);
        consumer.EndRange();
    }

    private void Program(int region, long address, byte[] data) => Consume(region, 0, address, data);
    private void Verify(int region, long address, byte[] data) => Consume(region, 2, address, data);

    private byte[] Read(int region, long address, int length)
    {
        var producer = (IProduceDataV3)Region(region).Operations[1];
        var slice = new MultiSlice(0, new byte[length]);
        // Reads start at a slice counted from the region's own base: address 0x10000 in region 1,
        // which is based at 0x10000, starts at slice 0.
        producer.BeginRange(Region(region), (address - Region(region).MemoryMapOffset) / Region(region).SliceSizeBytes);
        producer.Read(slice);
        producer.EndRange();
        return slice.Data;
    }

    private static byte[] Pattern(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();

    [Fact]
    public void InitBuildsTheFourRegionsAndDescribesThePackage()
    {
        // Each region's size is its slice size times its slice count. For example, 0x80 × 512 =
        // 0x10000 for region 0, which ends where region 1 begins, and 0x10 × 8 = 0x80 for region
        // 3.
        Assert.Equal(new[] { 0x0L, 0x10000L, 0x40100000L, 0x0100A100L }, _driver.MemoryRegions.Select(r => r.MemoryMapOffset));
        Assert.Equal(new[] { 0x80L, 0x80L, 4L, 0x10L }, _driver.MemoryRegions.Select(r => r.SliceSizeBytes));
        Assert.Equal(new[] { 512L, 0x3E00L, 0x4000L, 8L }, _driver.MemoryRegions.Select(r => r.SliceCount));
        Assert.All(_driver.MemoryRegions, r => Assert.Equal(new[] { "Program", "Read", "Verify" },
            ((MemoryRegionV3)r).Operations.Select(o => o.Name)));
        Assert.Equal("L29767_V010000_Renesas_R7FS5D97E2A01CFP_LQFP100.algpkg", _driver.GetAlgorithmPackageFileName());
        Assert.Equal("{\"Count\":1,\"StorageSignature\":{},\"Adapters\":{}}", _driver.CollectDeviceInfo());
    }

    [Fact]
    public void ContinuityFailureNamesTheRealPinSkippedPinsAreIgnoredAndUnknownPinsRefused()
    {
        _hardware.FailingPins.Add("EX1");   // configured as EX1&SKIP
        _driver.DoContinuityTest();

        _hardware.FailingPins.Add("EX7");
        // EX7 alone makes the check fail. The message names it together with its role and leaves
        // out the skipped EX1.
        var error = Assert.Throws<ViperException>(() => _driver.DoContinuityTest());
        Assert.Equal(ErrorCodes.ContinuityCheckFail, error.ErrorCode);
        Assert.Contains("DUT 1:EX7 - RXD pin", error.Message);
        Assert.DoesNotContain("EX1", error.Message);
        Assert.Equal(DutState.ContinuityTestFailed, _hardware.Display);

        // The filter is replaced through reflection with a pin the driver has no entry for, so the
        // check fails with ContinuityPinNotFound instead.
        typeof(FpgaDesign).GetProperty(nameof(FpgaDesign.PinResourceFilter)).SetValue(_driver, new[] { "EX19" });
        error = Assert.Throws<ViperException>(() => _driver.DoContinuityTest());
        Assert.Equal(ErrorCodes.ContinuityPinNotFound, error.ErrorCode);
    }

    private class PassingOperation : IRun
    {
        public string Name => "Passing";
        public bool Validate(Collection<DriverValidationError> errors) => true;
        public string Put(string cmd) => "ok";
        public void Run() { }
    }

    [Fact]
    public void OperationsAreValidOnlyWhenEveryOneOfThemIs()
    {
        var errors = new Collection<DriverValidationError>();
        var none = new List<IRun>();
        var passing = new List<IRun> { new PassingOperation() };
        // The first call passes because every list is empty or holds only passing operations. The
        // second fails because at least one of the driver's own pre-region operations does not
        // validate in its default state.
        Assert.True(_driver.ValidateOperations(ref errors, none, passing, passing, none));
        Assert.False(_driver.ValidateOperations(ref errors, _driver.PreRegionOperations, none, passing, none));
    }

    [Fact]
    public void EmptySocketIsDetected()
    {
        Assert.False(_driver.DoEmptySocketTest());
        Assert.True(new R7FsDriverTests(null)._driver.DoEmptySocketTest());
    }

    [Fact]
    public void PowerUpStartsTheMicroBlazeAndTheChipPowerDownStopsThem()
    {
        _driver.PowerUp.Run();
        Assert.True(_hardware.MicroBlazeRunning);
        Assert.True(_chip.Running);
        Assert.Equal(3.3f, _hardware.Vcc);

        _driver.PowerDown.Run();
        Assert.False(_chip.Running);
        Assert.Equal(0f, _hardware.Vcc);
        Assert.Equal(0f, _hardware.Vio);
    }

    [Fact]
    public void EnterModeSwitchesThePlainChipToTheMaximumBaudRate()
    {
        Start();
        Assert.InRange(_hardware.UartBaud, 2900000, 3100000);
    }

    [Fact]
    public void EnterModeAuthenticatesAProtectedChipWithItsPassword()
    {
        var test = Protected();
        test.EnterMode.PasswordValue = IdCode;
        // Authentication must succeed without the password bytes showing in the console output,
        // checked by the hex form of its first four bytes.
        Assert.DoesNotContain("10 11 12 13", LoggerTests.Capture(test.Start));

        var wrong = Protected();
        var error = Assert.Throws<ViperException>(() => wrong.Start());
        Assert.Equal(ErrorCodes.algo_uart_read_fail, error.ErrorCode);
        Assert.Contains("IdAuth", error.Message);
    }

    [Fact]
    public void MassEraseUnlocksAndErasesTheProtectedChipAndSkipsTheEraseOperation()
    {
        var test = Protected();
        test.EnterMode.MassEraseSelection = SynergyFeatureSelection.Enable;
        test.Start();
        Assert.All(test.Read(3, 0x0100A100, 0x80), b => Assert.Equal(0xFF, b));

        test.Program(0, 0, Pattern(0x80));
        test._driver.EraseOperation.Run();
        // Data programmed after mass erase survives the erase operation, which is skipped once
        // mass erase was selected.
        Assert.Equal(Pattern(0x80), test.Read(0, 0, 0x80));
    }

    [Fact]
    public void IdCheckRefusesADeviceWithOtherAreas()
    {
        // Flipping the lowest bit of byte 8 makes the expected description of area 1 differ from
        // what the chip reports, so Start stops with InvalidPackageOrDevice.
        _driver.Parameters.AreaInfo[1][8] ^= 0x01;
        var error = Assert.Throws<ViperException>(() => Start());
        Assert.Equal(ErrorCodes.InvalidPackageOrDevice, error.ErrorCode);
        Assert.Contains("Device Area 1 ID error", error.Message);
    }

    [Fact]
    public void ProgramReadAndEraseWorkOnTheChipsFlash()
    {
        Start();
        byte[] data = Pattern(0x1080);      // five packets, the last one short
        Program(1, 0x10000, data);
        Program(2, 0x40100000, Pattern(8));
        Verify(1, 0x10000, data);
        Assert.Equal(data, Read(1, 0x10000, data.Length));
        Assert.Equal(Pattern(8), Read(2, 0x40100000, 8));

        _driver.EraseOperation.Run();
        Assert.All(Read(1, 0x10000, data.Length), b => Assert.Equal(0xFF, b));
        Assert.All(Read(2, 0x40100000, 8), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void VerifyNamesTheAddressOfTheFirstDifference()
    {
        Start();
        byte[] data = Pattern(0x800);
        Program(0, 0x400, data);
        data[0x505] ^= 0xFF;
        var error = Assert.Throws<ViperException>(() => Verify(0, 0x400, data));
        Assert.Equal(ErrorCodes.algo_uart_read_fail, error.ErrorCode);
        // The flipped byte is 0x505 bytes into data written at 0x400, so the reported address is
        // 0x400 + 0x505 = 0x905.
        Assert.Contains("Verify Failed at Addr: 0x905", error.Message);
    }

    [Fact]
    public void ProgramOutsideTheChipsAreasIsRefused()
    {
        Start();
        // Region 3 spans 0x0100A100 to 0x0100A17F, so 0x0100A180 is the first address past its
        // end.
        var error = Assert.Throws<ViperException>(() => Program(3, 0x0100A180, Pattern(0x10)));
        Assert.Equal(ErrorCodes.algo_uart_prog_fail, error.ErrorCode);
    }

    [Theory]
    [InlineData("algo_read")]
    [InlineData("algo_lfm")]
    public void ReadModeSkipsTheErase(string command)
    {
        Start();
        Program(0, 0, Pattern(0x100));
        // Either command puts the driver in a read mode in which the erase operation leaves the
        // flash untouched.
        _driver.Put(command);
        _driver.EraseOperation.Run();
        Assert.Equal(Pattern(0x100), Read(0, 0, 0x100));
        Assert.Equal("unknown command", _driver.Put("other"));
    }

    [Fact]
    public void ChipDataGoesToTheSentrixHandlerWhenThereIsOne()
    {
        Assert.Null(_driver.InvokeProvideChipData(1, "plugin", "op", new byte[] { 1 }));
        _driver.SentrixProcessData += (dut, plugin, operation, input) =>
            new[] { (byte)dut, (byte)plugin.Length, (byte)operation.Length, input[0] };
        // The handler's result comes back unchanged: DUT 1, the lengths 6 and 2 of the plugin and
        // operation names, and the input byte 9.
        Assert.Equal(new byte[] { 1, 6, 2, 9 }, _driver.InvokeProvideChipData(1, "plugin", "op", new byte[] { 9 }));
    }

    [Fact]
    public void VhdlI2CApiSetsPinsAndReadsBackTheMicroBlazeMemory()
    {
        var api = new VhdlI2CApi(_hardware, MainboardInterposer.Instance, new Dut(1, _hardware), null);
        api.SetAddressLines(5);
        // Address 5 is binary 101, with bit 2 on EX11, bit 1 on EX10 and bit 0 on EX9.
        Assert.Equal(new[] { true, false, true }, new[] { "EX11", "EX10", "EX9" }.Select(_hardware.Pin));
        api.SetWriteControl(true);
        api.SetReset(true);
        Assert.True(_hardware.Pin("EX17") && _hardware.Pin("EX5"));

        byte[] code = Pattern(10);
        api.MBWriteMemory(code, 0x100, false);
        // Only the ten written bytes are compared, whatever length the read returns.
        Assert.Equal(code, api.MBReadMemory(0x100, 10u).Take(10));
    }
}
