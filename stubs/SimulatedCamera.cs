// Plain stand-in for the FT2232H camera behind the FTD2XX_NET stand-in: it answers
// CameraSpectrometer's byte protocol. Its state lives as long as the process.
using System;
using System.Collections.Generic;

namespace Simulation
{
    public class SimulatedCamera
    {
        private static readonly Dictionary<string, SimulatedCamera> cameras = new Dictionary<string, SimulatedCamera>();

        // Calibration counts at 0 and 40 °C in the EEPROM image.
        private const int AdcAt0 = 1000, AdcAt40 = 3000, DacAt0 = 2000, DacAt40 = 1000;

        private readonly byte[] registers = new byte[256];
        private readonly byte[] eeprom = new byte[18];
        private readonly Queue<byte> uart = new Queue<byte>();
        private readonly Queue<byte> fifo = new Queue<byte>();
        private int pointer;

        private SimulatedCamera(string serial)
        {
            Serial = serial;
            int number = int.Parse(serial);
            byte[] image = { (byte)number, (byte)(number >> 8), 24, 1, 15, (byte)'S', (byte)'I', (byte)'M', (byte)'C', (byte)'M',
                AdcAt0 & 0xFF, AdcAt0 >> 8, AdcAt40 & 0xFF, AdcAt40 >> 8, DacAt0 & 0xFF, DacAt0 >> 8, DacAt40 & 0xFF, DacAt40 >> 8 };
            image.CopyTo(eeprom, 0);
            registers[0xB4] = 2048 >> 8;
            registers[0xB5] = 2048 & 0xFF;
            registers[0xB8] = 264 >> 8;
            registers[0xB9] = 264 & 0xFF;
            registers[0x7E] = 1;
            registers[0x7F] = 3;
        }

        public string Serial { get; private set; }

        public static SimulatedCamera Get(string serial)
        {
            lock (cameras)
            {
                if (!cameras.ContainsKey(serial))
                    cameras[serial] = new SimulatedCamera(serial);
                return cameras[serial];
            }
        }

        /// <summary>
        /// One UART packet: the bytes, then their XOR checksum. The reply queued is the data the
        /// packet asks for, then 0x50 and the packet's checksum.
        /// </summary>
        public void Packet(byte[] packet)
        {
            lock (this)
            {
                List<byte> reply = new List<byte>();
                if (packet[0] == 0x49)
                    reply.Add(4);
                else if (packet[0] == 0x56)
                    reply.AddRange(new byte[] { 1, 2 });
                else if (packet[0] == 0x53 && packet[1] == 0xAF)
                    for (int i = 0; i < packet[2]; i++)
                        reply.Add(eeprom[i % eeprom.Length]);
                else if (packet[0] == 0x53 && packet[1] == 0xE1)
                    for (int i = 0; i < packet[2]; i++)
                        reply.Add(register(pointer));
                else if (packet[0] == 0x53 && packet[1] == 0xE0)
                {
                    pointer = packet[3];
                    if (packet[2] == 2)
                        store(pointer, packet[4]);
                }
                reply.Add(0x50);
                reply.Add(packet[packet.Length - 1]);
                reply.ForEach(uart.Enqueue);
            }
        }

        /// <summary>
        /// Temperatures (6E-71) are computed on read: the CCD at the TEC set point while the TEC
        /// is enabled (register 00 bit 0), else at 25 °C, and the board at 25 °C.
        /// </summary>
        private byte register(int address)
        {
            double ccd = (registers[0] & 1) != 0 ? celsius(registers[3] << 8 | registers[4], DacAt0, DacAt40) : 25;
            int adc = (int)Math.Round(AdcAt0 + ccd / 40 * (AdcAt40 - AdcAt0));
            switch (address)
            {
                case 0x6E: return (byte)(adc >> 8);
                case 0x6F: return (byte)adc;
                case 0x70: return 25 * 16 >> 8;
                case 0x71: return 25 * 16 & 0xFF;
                default: return registers[address];
            }
        }

        private static double celsius(int count, int at0, int at40)
        {
            return 40.0 * (count - at0) / (at40 - at0);
        }

        /// <summary>
        /// F2 bit 1 clears the FIFO and D4 bit 2 queues one frame; each bit clears itself.
        /// </summary>
        private void store(int address, byte value)
        {
            if (address >= 0x6E && address <= 0x71)
                return;
            if (address == 0xF2 && (value & 2) != 0)
            {
                fifo.Clear();
                value &= unchecked((byte)~2);
            }
            if (address == 0xD4 && (value & 4) != 0)
            {
                queueFrame();
                value &= unchecked((byte)~4);
            }
            registers[address] = value;
        }

        /// <summary>
        /// xDim × yDim pixels as 16-bit big-endian values; 4,000,000 exposure counts (100 ms)
        /// give the reference signal.
        /// </summary>
        private void queueFrame()
        {
            int xDim = (registers[0xB4] << 8 | registers[0xB5]) / (registers[0xA1] + 1);
            int yBin = (registers[0xA2] & 0x80) != 0 ? 263 : registers[0xA2];
            int yDim = (registers[0xB8] << 8 | registers[0xB9]) / (yBin + 1);
            long exposure = 0;
            for (int address = 0xED; address <= 0xF1; address++)
                exposure = exposure << 8 | registers[address];
            double[] row = SimulatedSpectrum.Compute(xDim, exposure / 4000000.0, null, 0, false, 65535);
            for (int y = 0; y < yDim; y++)
                foreach (double value in row)
                {
                    fifo.Enqueue((byte)((int)value >> 8));
                    fifo.Enqueue((byte)value);
                }
        }

        public void Purge(bool isUart)
        {
            lock (this)
                (isUart ? uart : fifo).Clear();
        }

        public int Read(bool isUart, byte[] buffer, int count)
        {
            lock (this)
            {
                Queue<byte> queue = isUart ? uart : fifo;
                int read = 0;
                while (read < count && read < buffer.Length && queue.Count > 0)
                    buffer[read++] = queue.Dequeue();
                return read;
            }
        }
    }
}
