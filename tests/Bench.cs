using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Terra;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Terra.Tests.ClosingLast", "Terra.Tests")]

namespace Terra.Tests
{
    /// <summary>
    /// The simulated devices of the default list, in a copy that tests edit to plug and unplug,
    /// with the WiFi address pointed at this machine.
    /// </summary>
    static class Bench
    {
        public const string Closing = "closes devices";
        public const int Raman = 0, Spectrometer = 1, Laser = 2, Camera = 3;
        public static readonly string DefaultList = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.txt"));
        public static readonly string DeviceList = Path.Combine(Path.GetTempPath(), "terra-devices-" + Process.GetCurrentProcess().Id + ".txt");

        static Bench()
        {
            File.WriteAllText(DeviceList, DefaultList);
            Environment.SetEnvironmentVariable("TERRA_DEVICES", DeviceList);
            Environment.SetEnvironmentVariable("TERRA_WIFI_ADDRESS", "127.0.0.1");
            DeviceWrapper.setLogView(false);
        }

        public static List<Device> Open()
        {
            return DeviceWrapper.openAndReadAllDevices();
        }

        /// <summary>
        /// Replaces the list in one step, so that it is never read half-written.
        /// </summary>
        public static void Plug(string list)
        {
            File.WriteAllText(DeviceList + ".new", list);
            File.Replace(DeviceList + ".new", DeviceList, null);
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }

    /// <summary>
    /// UsbWrapper stops watching the bus for good in closeAllDevices, so the tests that close
    /// devices run after the others.
    /// </summary>
    public class ClosingLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(collection => collection.DisplayName == Bench.Closing);
        }
    }

    /// <summary>
    /// Devices opened once for the tests that share them.
    /// </summary>
    public class OpenDevices
    {
        public OpenDevices()
        {
            Bench.Open();
        }
    }

    [CollectionDefinition("devices")]
    public class DevicesCollection : ICollectionFixture<OpenDevices>
    {
    }
}
