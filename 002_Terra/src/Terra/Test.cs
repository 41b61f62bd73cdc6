/*
 * Console harness that finds spectrometers and loops acquisitions. Main starts an STA background
 * thread that registers hot-plug handlers, opens the first device, starts its acquisition loop and
 * then runs a message loop. The main thread waits for a key, then stops the listener and closes
 * all devices. Arrival events repeat the open-and-loop step, and removal closes every device.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace Terra
{
    static class Test
    {
        static IUsbDeviceListener listener;
        /// <summary>
        /// Shared by every loop and halved in place on saturation. Later loops and initDevice
        /// therefore start from the reduced value.
        /// </summary>
        private static double integrationTime = 0.0025;
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The listener needs a message loop, so it starts on a dedicated STA thread that runs
            // Application.Run, and each acquisition loop has a thread of its own.
            Thread thread = new Thread(() =>
            {
                deviceListen();
                Console.WriteLine("11111111");
                Device mDevice = initDevice();
                double[] wavelengths = mDevice != null ? mDevice.getWavelengths() : null;
                Console.WriteLine("wl=" + (wavelengths==null));
               
                if (mDevice != null)
                    new Thread(() => spectrumLopper(mDevice)) { IsBackground = true }.Start();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            Console.WriteLine("按任意键退出");
            Console.ReadKey();
            if (listener != null) listener.Stop();
            DeviceWrapper.closeAllDevices();
        }
        
        
        /// <summary>
        /// Opens all attached devices and configures only the first, with a one-frame buffer;
        /// returns null when none is found.
        /// </summary>
        private static Device initDevice()
        {
            Console.WriteLine("22222");
            List<Device> devices = DeviceWrapper.openAndReadAllDevices();
            Console.WriteLine(" devices count = " + devices.Count);
            if (devices.Count > 0)
            {
                devices[0].setFrameBufferNumber(1);
                devices[0].setIntegrationTime(integrationTime);
                return devices[0];
            }

            return null;
        }

        private static void deviceListen()
        {
            listener = DeviceWrapper.deviceListener();
            // Arrival events start another acquisition loop on a thread of its own.
            listener.DeviceArrived += delegate(Object s)
            {
                Console.WriteLine("设备插入");
                Device mDevice = initDevice();
                if (mDevice != null)
                    new Thread(() => spectrumLopper(mDevice)) { IsBackground = true }.Start();
            };
            // Removal calls closeAllDevices whichever device left.
            listener.DeviceRemoved += delegate(Object s)
            {
                Console.WriteLine("设备拔出");
                DeviceWrapper.closeAllDevices();
            };
            // Watch for device events. You must have an event loop running using System.Windows.Forms.Application.Run
            listener.Start();
        }

        /// <summary>
        /// On each pass, reads the frame buffer and then a single spectrum. Only an invalid
        /// spectrum acts: the else pairs with the inner if, so saturation halves the exposure and
        /// the loop goes on, while any other failure stops the loop and closes all devices. A valid
        /// spectrum just repeats the pass.
        /// </summary>
        private static void spectrumLopper(Device device)
        {
            bool isLooping = true;
            device.setIntegrationTime(0.0025);
            while (isLooping)
            {
                double[][] spectra = device.getSpectraFromFrameBuffer(true);
                Console.WriteLine("spectra is null = " + (spectra == null));
                if (spectra != null && spectra.Length > 0 && spectra[0] != null)
                    Console.WriteLine("spectra = " + spectra.Length + ", " + spectra[0][100]);
                device.getSpectrum();
                if (!device.isSpectrumValid())
                if (device.isSaturatedForCurrentSpectrum())
                {
                    integrationTime = integrationTime / 2;
                    device.setIntegrationTime(integrationTime);
                    Console.WriteLine("光谱饱和，integrationTime = " + integrationTime);
                }
                   else
                {
                    isLooping = false;
                    Console.WriteLine("获取光谱异常");
                    DeviceWrapper.closeAllDevices();
                }
            }
        }

        /// <summary>
        /// Uses a 100-frame buffer and prints pixel 100 of every frame returned; isLooping is never
        /// cleared.
        /// </summary>
        private static void spectrumFromFrameLopper(Device device)
        {
            device.setFrameBufferNumber(100);
            bool isLooping = true;

            while (isLooping)
            {
                double[][] spectra = device.getSpectraFromFrameBuffer(true);

                Console.WriteLine("spectra size = " + spectra.Length);
                foreach (double[] s in spectra)
                    Console.WriteLine("100 = " + s[100]);
            }
        }
    }

    /// <summary>
    /// Callback that prints the first value of each spectrum and the milliseconds since the
    /// previous call. Ticks count 100 ns, hence the division by 10000. On the first call time0 is
    /// 0, so the gap shown is the whole tick count.
    /// </summary>
    class ListenSpectrum : DeviceWrapper.ListenSpectrum
    {
        private long time0;

        //监听光谱回调函数
        public void OnListenSpectrum(int DeviceIndex, double[] spectrum)
        {
            double value = 0;
            if (spectrum == null || spectrum.Length == 0)
                Console.WriteLine("spectrum is null");
            else
                value = spectrum[0];
            long time = DateTime.Now.Ticks;
            Console.WriteLine("diff = " + (time - time0) / 10000 + ", spectrum[0] =" + value);
            time0 = time;
        }
    }
    
}
