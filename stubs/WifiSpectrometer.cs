// Plain stand-in for the WiFi spectrometer that Terra.WifiDevice talks to: a small program that
// binds 127.0.0.1:5001 and answers WifiDevice's UDP protocol with one datagram per read and
// nothing for writes. Start it with `mono Stubs.exe`, or create one in a test.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Simulation
{
    public class WifiSpectrometer : IDisposable
    {
        private readonly UdpClient socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5001));
        private readonly byte[][] store = SimulatedUsbDevice.NewStore("QCAM210004", "780", "0.6", "-1E-05", "1E-09");
        private int integrationCount = 50000, frameCount = 1, triggerDelayCount;
        // The 03 00 xx switches (cooler, laser, board line) behave as on the USB devices.
        private readonly SimulatedUsbDevice switches = SimulatedUsbDevice.Get("QCAM210004");

        public static void Main()
        {
            using (new WifiSpectrometer())
            {
                Console.WriteLine("WiFi spectrometer stand-in on 127.0.0.1:5001; Ctrl+C ends it");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public WifiSpectrometer()
        {
            Encoding.ASCII.GetBytes("2.5.1-1.5.4").CopyTo(store[0x11], 0);
            new Thread(serve) { IsBackground = true }.Start();
        }

        private void serve()
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] reply = answer(socket.Receive(ref sender));
                    if (reply != null)
                        socket.Send(reply, reply.Length, sender);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        private byte[] answer(byte[] cmd)
        {
            switch (cmd[0])
            {
                case 0x02:
                    integrationCount = SimulatedUsbDevice.BigEndian(cmd, 1);
                    return null;
                case 0x03:
                    switches.Write(cmd);
                    return cmd[2] == 0x63 ? switches.ReadReply() : null;
                case 0x05:
                    bool raw = cmd[1] == 0x14 || cmd[1] >= 0xE0;
                    return raw ? store[cmd[1]] : store[cmd[1]].TakeWhile(b => b != 0).ToArray();
                case 0x06:
                    store[cmd[1]] = cmd.Skip(2).Take(16).ToArray();
                    return null;
                case 0x08:
                    if (cmd[1] == 0x02)
                        triggerDelayCount = SimulatedUsbDevice.BigEndian(cmd, 2);
                    return cmd[1] == 0x52 ? Encoding.ASCII.GetBytes((triggerDelayCount / 48.0).ToString(CultureInfo.InvariantCulture)) : null;
                case 0x09:
                    return frames(cmd[1] << 8 | cmd[2], cmd[3] << 8 | cmd[4]);
                case 0x0B:
                    if (cmd[1] == 0x02)
                        frameCount = SimulatedUsbDevice.BigEndian(cmd, 2);
                    return cmd[1] == 0x03 ? new byte[] { 0x0B, 0x03, 0x11, (byte)(frameCount >> 8), (byte)frameCount } : null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Frames start … start+count-1, 2048 bytes each: 256 groups of 8 bytes, each holding two
        /// 20-bit little-endian values, pixel 2g in bytes 4-6 and pixel 2g+1 in bytes 0-2. 50000
        /// integration counts (100 ms at ratio 500) give the reference signal, and each frame of
        /// the buffer is a little brighter than the one before.
        /// </summary>
        private byte[] frames(int start, int count)
        {
            List<byte> data = new List<byte>();
            for (int f = start; f < start + count; f++)
            {
                double[] frame = SimulatedSpectrum.Compute(512, integrationCount / 50000.0 * (1 + 0.01 * f), null, 0, false, 0xFFFFF);
                for (int g = 0; g < 256; g++)
                {
                    data.AddRange(twentyBits((int)frame[2 * g + 1]));
                    data.AddRange(twentyBits((int)frame[2 * g]));
                }
            }
            return data.ToArray();
        }

        private static byte[] twentyBits(int value)
        {
            return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16 & 0x0F), 0 };
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
