using System.IO;
using System.Linq;
using AlgoBase;
using AlgoPhy;
using AlgoRtcR7Fs;

namespace AlgoUartDesignSynergy
{
    /// <summary>
    /// The MicroBlaze UART design for Synergy devices. It loads its byte code into the
    /// MicroBlaze and sends write data packets pipelined: the status frame of a packet is
    /// read before the next packet goes out, the last one by Wait4Status.
    /// The design's firmware is not part of these sources: its byte code resource
    /// (res/AlgoUartDesignSynergy.bin) is a blank placeholder.
    /// </summary>
    public class AlgoUartDesignSynergy : IMicroBlaze
    {
        private readonly IAlgoFpgaApi _api;
        private bool _statusPending;

        public AlgoUartDesignSynergy(IAlgoFpgaApi api)
        {
            _api = api;
        }

        public byte[] GetByteCode()
        {
            using (var stream = typeof(AlgoUartDesignSynergy).Assembly.GetManifestResourceStream("AlgoUartDesignSynergy.bin"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>Loads and starts the byte code; -1 when it is not in the MicroBlaze's memory.</summary>
        public int Setup()
        {
            _statusPending = false;
            byte[] byteCode = GetByteCode();
            MicroBlazeHandler.LoadByteCode(this, _api);
            byte[] loaded = _api.MBReadMemory(0, (uint)byteCode.Length);
            return loaded.Take(byteCode.Length).SequenceEqual(byteCode) ? 0 : -1;
        }

        /// <summary>
        /// Sends a write data packet once the previous packet is acknowledged.
        /// Returns 0, or the previous packet's status (see Wait4Status) when it was not acknowledged.
        /// </summary>
        public int SendDataPacketForWriting(byte[] packet)
        {
            int status = Wait4Status();
            if (status != 0)
                return status;
            _api.UART_Write(packet, packet.Length);
            _statusPending = true;
            return 0;
        }

        /// <summary>
        /// Reads the status frame of the packet sent last: 0 when acknowledged (or none pending),
        /// the chip's status code when refused, -1 when no status frame came.
        /// </summary>
        public int Wait4Status()
        {
            if (!_statusPending)
                return 0;
            _statusPending = false;
            var frame = new byte[PacketConstants.STATUS_FRAME_LENGTH];
            if (_api.UART_Read(frame, frame.Length) != frame.Length || frame[0] != PacketConstants.SOD || frame[6] != PacketConstants.ETX)
                return -1;
            return frame[4];
        }
    }
}
