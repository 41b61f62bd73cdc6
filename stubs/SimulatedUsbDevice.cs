// Plain stand-in for the USB spectrometers, Raman devices and lasers behind the LibUsbDotNet
// stand-in: it answers the protocol of CommandControl, Raman, Others and Laser (numbers
// big-endian). A device's state lives as long as the process, so what is written survives a
// reopen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Simulation
{
    public class SimulatedUsbDevice
    {
        private static readonly Dictionary<string, SimulatedUsbDevice> devices = new Dictionary<string, SimulatedUsbDevice>();

        private readonly byte[][] store;
        private readonly Queue<byte[]> replies = new Queue<byte[]>();
        // Last command of each group and sub-command (02, 04, 07, 08, 0A ...), kept as state.
        private readonly Dictionary<int, byte[]> settings = new Dictionary<int, byte[]>();
        // Switches of the 03 00 xx commands by their high nibble: 2 laser power, 3 LD, 4 TEC,
        // 5 cooler power, 6 cooler enable.
        private readonly bool[] switches = new bool[16];
        private bool allOn, boardLine, framePending;
        private int integrationCount, coolerSetPoint;

        private SimulatedUsbDevice(string serial)
        {
            Serial = serial;
            store = NewStore(serial, "780", "0.15", "0", "0");
            Encoding.ASCII.GetBytes("SLIT25").CopyTo(store[0x10], 0);
            Encoding.ASCII.GetBytes("2.7.0-1.5.6").CopyTo(store[0x11], 0);
            store[0x14][0] = 0xA0;
            store[0x14][1] = 0x11;
        }

        public string Serial { get; private set; }

        /// <summary>
        /// Frames sent so far, as a logic analyser on the bus would count them.
        /// </summary>
        public int FramesSent { get; private set; }

        /// <summary>
        /// 256 slots of 16 bytes: 00 the serial, 01-04 the wavelength calibration, 05 "785", 06
        /// "1" and 07-0D "0" (an identity non-linear correction); the rest empty.
        /// </summary>
        public static byte[][] NewStore(string serial, params string[] calibration)
        {
            string[] text = new[] { serial }.Concat(calibration).Concat(new[] { "785", "1", "0", "0", "0", "0", "0", "0", "0" }).ToArray();
            byte[][] slots = new byte[256][];
            for (int slot = 0; slot < 256; slot++)
                slots[slot] = new byte[16];
            for (int slot = 0; slot < text.Length; slot++)
                Encoding.ASCII.GetBytes(text[slot]).CopyTo(slots[slot], 0);
            return slots;
        }

        public static SimulatedUsbDevice Get(string serial)
        {
            lock (devices)
            {
                if (!devices.ContainsKey(serial))
                    devices[serial] = new SimulatedUsbDevice(serial);
                return devices[serial];
            }
        }

        public static bool IsPlugged(string serial)
        {
            return DeviceList.IsPlugged("usb", serial);
        }

        /// <summary>
        /// An EP1 OUT command.
        /// </summary>
        public void Write(byte[] cmd)
        {
            lock (this)
            {
                switch (cmd[0])
                {
                    case 0x02:
                        integrationCount = BigEndian(cmd, 1);
                        break;
                    case 0x03:
                        switchCommand(cmd);
                        break;
                    case 0x05:
                        replies.Enqueue(cmd[1] == 0x13 ? laserStates() : (byte[])store[cmd[1]].Clone());
                        break;
                    case 0x06:
                        store[cmd[1]] = new byte[16];
                        Array.Copy(cmd, 2, store[cmd[1]], 0, Math.Min(16, cmd.Length - 2));
                        break;
                    case 0x09:
                        framePending = true;
                        break;
                    default:
                        if (cmd[0] == 0x08 && cmd[1] >= 0x52 && cmd[1] <= 0x54)
                            replies.Enqueue(countReply(cmd[1]));
                        else
                            settings[cmd[0] << 8 | cmd[1]] = cmd;
                        break;
                }
            }
        }

        private void switchCommand(byte[] cmd)
        {
            int sub = cmd[2];
            if (sub == 0x62)
                coolerSetPoint = (cmd[3] == 1 ? -1 : 1) * cmd[4];
            else if (sub == 0x63)
                replies.Enqueue(CoolerState(switches[5] && switches[6] ? coolerSetPoint : 25));
            else if (sub == 0x00 || sub == 0x11)
                allOn = sub == 0x11;
            else if (sub == 0x10 || sub == 0x12)
                boardLine = sub == 0x12;
            else
                switches[sub >> 4] = (sub & 1) == 1;
        }

        /// <summary>
        /// [0] 1 below zero, [1] whole degrees, [2] tenths.
        /// </summary>
        private static byte[] CoolerState(double celsius)
        {
            int tenths = (int)Math.Round(Math.Abs(celsius) * 10);
            byte[] reply = new byte[16];
            reply[0] = (byte)(celsius < 0 ? 1 : 0);
            reply[1] = (byte)(tenths / 10);
            reply[2] = (byte)(tenths % 10);
            return reply;
        }

        private byte[] laserStates()
        {
            byte[] reply = new byte[16];
            reply[0] = (byte)(allOn ? 1 : 0);
            reply[1] = (byte)(switches[2] ? 1 : 0);
            reply[2] = (byte)(switches[3] ? 1 : 0);
            reply[3] = (byte)(switches[4] ? 1 : 0);
            return reply;
        }

        /// <summary>
        /// 08 52, 53 and 54 give back in bytes 2..5 the count last set by 08 02, 07 03 and 07 04.
        /// </summary>
        private byte[] countReply(byte request)
        {
            int[] keys = { 0x0802, 0x0703, 0x0704 };
            byte[] reply = new byte[16];
            reply[0] = 0x08;
            reply[1] = request;
            byte[] set;
            if (settings.TryGetValue(keys[request - 0x52], out set) && set.Length >= 6)
                Array.Copy(set, 2, reply, 2, 4);
            return reply;
        }

        public byte[] ReadReply()
        {
            lock (this)
                return replies.Count > 0 ? replies.Dequeue() : null;
        }

        /// <summary>
        /// A vendor IN request on EP0, answered in a buffer of the length asked for.
        /// </summary>
        public byte[] Control(byte request, int length)
        {
            byte[] reply = new byte[Math.Max(length, 16)];
            lock (this)
            {
                if (request == 0xD1 && boardLine)
                    reply[4] = 0xAA;
                else if (request == 0xD2)
                    Encoding.ASCII.GetBytes("1.3").CopyTo(reply, 0);
                else if (request == 0xD3)
                    for (int i = 0; i < 4; i++)
                        reply[i] = (byte)(integrationCount >> (24 - 8 * i));
                else if (request == 0xDD)
                    reply[0] = 0x11;
            }
            return reply;
        }

        /// <summary>
        /// The frame asked for by the last 09 command, pixel i as 16-bit little-endian, as many
        /// pixels as fit; null without a 09. 240000 counts (100 ms at ratio 2400) give the
        /// reference signal, and the laser shines while LD or all switches are on.
        /// </summary>
        public byte[] ReadFrame(int length)
        {
            lock (this)
            {
                if (!framePending)
                    return null;
                framePending = false;
                FramesSent++;
                double[] c = new double[5];
                for (int slot = 1; slot <= 5; slot++)
                    double.TryParse(Encoding.ASCII.GetString(store[slot]).TrimEnd('\0'), NumberStyles.Float, CultureInfo.InvariantCulture, out c[slot - 1]);
                double[] frame = SimulatedSpectrum.Compute(length / 2, integrationCount / 240000.0,
                    i => c[0] + c[1] * i + c[2] * i * i + c[3] * i * i * i, c[4], allOn || switches[3], 65535);
                byte[] data = new byte[length];
                for (int i = 0; i < frame.Length; i++)
                {
                    data[2 * i] = (byte)((int)frame[i] & 0xFF);
                    data[2 * i + 1] = (byte)((int)frame[i] >> 8);
                }
                return data;
            }
        }

        public static int BigEndian(byte[] data, int start)
        {
            int value = 0;
            for (int i = start; i < start + 4 && i < data.Length; i++)
                value = value << 8 | data[i];
            return value;
        }
    }
}
