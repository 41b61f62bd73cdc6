// Part of the stand-ins for the USB bus and the FTDI bridge (LibUsbDotNet.cs, FTD2XX_NET.cs):
// the list of simulated devices that are plugged in.
using System;
using System.IO;
using System.Linq;

namespace Simulation
{
    /// <summary>
    /// One device a line, "usb &lt;vid&gt; &lt;pid&gt; &lt;serial&gt;" (decimal ids) or "ftdi &lt;serial&gt;", in
    /// the file that TERRA_DEVICES names, else devices.txt beside the program. It is read anew
    /// each time, so editing the file plugs and unplugs devices.
    /// </summary>
    public static class DeviceList
    {
        public static string[][] Read(string kind)
        {
            string path = Environment.GetEnvironmentVariable("TERRA_DEVICES")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt");
            try
            {
                return File.ReadAllLines(path)
                    .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    .Where(fields => fields.Length > 1 && fields[0] == kind)
                    .ToArray();
            }
            catch (IOException)
            {
                return new string[0][];
            }
        }

        public static bool IsPlugged(string kind, string serial)
        {
            return Read(kind).Any(fields => fields[fields.Length - 1] == serial);
        }
    }
}
