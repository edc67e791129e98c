// Stand-in for the programmer hardware (a device) of one socket: the FPGA registers
// (MicroBlaze control, BRAM, a 16550-style UART), the EX pins, power, continuity and
// socket sensing. The chip in the socket, if any, hangs on the UART and the pins.
using System;
using System.Collections.Generic;

namespace AlbeRo.Viper.Fpga
{
    public class ProgrammerHardware : IHardware
    {
        private const double UartBaseClock = 6250000;
        private readonly Dictionary<int, uint> _registers = new Dictionary<int, uint>();
        private readonly Dictionary<string, bool> _pins = new Dictionary<string, bool>();
        private readonly byte[] _bram = new byte[0x4000];
        private readonly Queue<byte> _received = new Queue<byte>();
        private uint _divisor;

        /// <param name="chip">The chip in the socket; null for an empty socket.</param>
        public ProgrammerHardware(R7FS5D97EChip chip)
        {
            Chip = chip;
        }

        public R7FS5D97EChip Chip { get; }
        /// <summary>Pins (e.g. "EX7") that fail the continuity test.</summary>
        public HashSet<string> FailingPins { get; } = new HashSet<string>();
        public DutState Display { get; set; }
        public float Vcc { get; private set; }
        public float Vio { get; set; }
        public bool MicroBlazeRunning => (Register(0) & 1) != 0;

        public bool Pin(string name) => _pins.TryGetValue(name, out bool level) && level;

        public IRegister GetRegister(int number) => new HardwareRegister(this, number);

        public void SetPin(string name, bool level)
        {
            bool wasHigh = Pin(name);
            _pins[name] = level;
            if (name != "EX1" || Chip == null)
                return;
            if (!level)
                Chip.Stop();
            else if (!wasHigh && Vcc > 0 && !Pin("EX2"))
                Chip.Boot();
        }

        public void SetVcc(float voltage)
        {
            Vcc = voltage;
            if (voltage == 0)
                Chip?.Stop();
        }

        /// <summary>The baud rate the UART's divisor, prescaler (MCR bit 6) and correction give.</summary>
        public double UartBaud
        {
            get
            {
                double baud = (Register(28) & 0x40) != 0
                    ? UartBaseClock / (((_divisor & 0xFF) + (_divisor >> 8)) / 2.0 + 1)
                    : UartBaseClock / (_divisor + 1.0);
                return baud * (1 - (Register(0) >> 24) / 512.0);
            }
        }

        private bool DivisorLatch => (Register(27) & 0x80) != 0;

        private uint Register(int number) => _registers.TryGetValue(number, out uint value) ? value : 0;

        private int BramAddress => (int)(Register(1) & (_bram.Length - 4));

        private uint Read(int number)
        {
            switch (number)
            {
                case 2: return BitConverter.ToUInt32(_bram, BramAddress);
                case 24: return DivisorLatch ? _divisor & 0xFF : _received.Count > 0 ? _received.Dequeue() : 0u;
                case 25: return DivisorLatch ? _divisor >> 8 : Register(25);
                case 29: return (_received.Count > 0 ? 1u : 0u) | 0x60;
                default: return Register(number);
            }
        }

        private void Write(int number, uint value)
        {
            switch (number)
            {
                case 0:
                    if ((value & 2) != 0)
                        _received.Clear();
                    break;
                case 2:
                    BitConverter.GetBytes(value).CopyTo(_bram, BramAddress);
                    _registers[1] = Register(1) + 4;
                    return;
                case 24:
                    if (DivisorLatch)
                        _divisor = (_divisor & 0xFF00) | (value & 0xFF);
                    else
                        Transmit((byte)value);
                    return;
                case 25:
                    if (DivisorLatch)
                    {
                        _divisor = (_divisor & 0xFF) | ((value & 0xFF) << 8);
                        return;
                    }
                    break;
                case 26:
                    if ((value & 2) != 0)
                        _received.Clear();
                    return;
            }
            _registers[number] = value;
        }

        private void Transmit(byte data)
        {
            if (Chip == null || !Chip.Running)
                return;
            foreach (byte answer in Chip.Receive(data, UartBaud))
                _received.Enqueue(answer);
        }

        private class HardwareRegister : IRegister
        {
            private readonly ProgrammerHardware _hardware;
            private readonly int _number;

            public HardwareRegister(ProgrammerHardware hardware, int number)
            {
                _hardware = hardware;
                _number = number;
            }

            public uint Read() => _hardware.Read(_number);
            public void Write(uint value) => _hardware.Write(_number, value);
        }
    }
}
