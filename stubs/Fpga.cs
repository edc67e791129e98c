// Stand-in for the Viper host's FPGA layer (AlbeRo.Viper.Fpga): the contracts
// between the host, the mainboard and a driver, with the called members only.
// MainboardInterposer hands each call on to the ProgrammerHardware of the DUT.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlbeRo.Viper.Fpga
{
    public enum DutState { Idle, ContinuityTestFailed }

    public interface IRegister
    {
        uint Read();
        void Write(uint value);
    }

    public interface IHardware
    {
        IRegister GetRegister(int number);
    }

    public interface IDut
    {
        int Id { get; }
    }

    public interface IDutData { }

    public interface IPinResource
    {
        string PinName { get; }
        void SetPin(IDut dut, IHardwareControl control, bool level);
    }

    public interface IHardwareControl
    {
        List<IPinResource> PinResources { get; }
        List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins);
        void SetDutDisplay(IDut dut, DutState state);
        bool IsDutEmpty(IDut dut);
        void VccPowerUp(IDut dut, float voltage);
        void VioPowerUp(IDut dut, float voltage);
        void VccPowerDown(IDut dut);
        void VioPowerDown(IDut dut);
    }

    public interface IDutFpga
    {
        Stream FpgaBitStream { get; }
        IHardwareControl ConstructHardwareControl(IHardware controlHardware);
        void InitDut(IHardware dutHardware, IHardwareControl control, IDut dut, IDutData dutData);
    }

    public interface IDutDeviceInSocketTests
    {
        bool DoContinuityTest();
        bool DoEmptySocketTest();
    }

    /// <summary>A socket site of the programmer: its number and its hardware.</summary>
    public class Dut : IDut, IDutData
    {
        public Dut(int id, ProgrammerHardware hardware)
        {
            Id = id;
            Hardware = hardware;
        }

        public int Id { get; }
        public ProgrammerHardware Hardware { get; }
    }

    public class PinResource : IPinResource
    {
        public PinResource(string pinName)
        {
            PinName = pinName;
        }

        public string PinName { get; }

        public void SetPin(IDut dut, IHardwareControl control, bool level)
        {
            ((Dut)dut).Hardware.SetPin(PinName, level);
        }
    }

    public class MainboardInterposer : IHardwareControl
    {
        public static MainboardInterposer Instance { get; } = new MainboardInterposer();

        public List<IPinResource> PinResources { get; } =
            Enumerable.Range(1, 18).Select(n => (IPinResource)new PinResource("EX" + n)).ToList();

        private static ProgrammerHardware Of(IDut dut) => ((Dut)dut).Hardware;

        public List<IPinResource> DutContinuityCheck(IDut dut, List<IPinResource> pins) =>
            pins.Where(p => Of(dut).FailingPins.Contains(p.PinName)).ToList();

        public void SetDutDisplay(IDut dut, DutState state) => Of(dut).Display = state;
        public bool IsDutEmpty(IDut dut) => Of(dut).Chip == null;
        public void VccPowerUp(IDut dut, float voltage) => Of(dut).SetVcc(voltage);
        public void VioPowerUp(IDut dut, float voltage) => Of(dut).Vio = voltage;
        public void VccPowerDown(IDut dut) => Of(dut).SetVcc(0);
        public void VioPowerDown(IDut dut) => Of(dut).Vio = 0;
    }
}
