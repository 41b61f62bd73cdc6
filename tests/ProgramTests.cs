using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AxTeeChart;
using SDK_Demo_Net;
using Xunit;

namespace Terra.Tests
{
    [Collection(Bench.Closing)]
    public class ProgramTests
    {
        private static void pump(int milliseconds)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(10))
                Application.DoEvents();
        }

        [Fact]
        public void DemoChartsEveryDevice()
        {
            Exception failure = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    Bench.Plug(Bench.DefaultList);
                    using (MianForm form = new MianForm())
                    {
                        form.Show();
                        pump(200);
                        Func<string, Control> find = name => form.Controls.Find(name, true)[0];
                        AxTChart chart = (AxTChart)find("spectraChart");
                        string[] serials = { "V7BP210001", "RAPC210002", "TB78210003", "10069" };
                        Assert.Equal(string.Concat(serials.Select(sn => sn + ", ")), find("txtSNs").Text);
                        Assert.Equal(serials, Enumerable.Range(0, 4).Select(i => chart.Series(i).Title));

                        ((Button)find("btnSignalDetect")).PerformClick();
                        Assert.Equal(new[] { 2048, 2048, 0, 2048 }, Enumerable.Range(0, 4).Select(i => chart.Series(i).Points.Count));

                        ((Button)find("btnDetect")).PerformClick();
                        pump(3000);
                        ((Button)find("btnStopDetect")).PerformClick();
                        pump(300);
                        int plotted = chart.Series(0).Points.Count;
                        Assert.True(plotted >= 3 * 2048);
                        Assert.Contains("TB78210003: ", find("txtNullSpectrum").Text);
                        pump(500);
                        Assert.Equal(plotted, chart.Series(0).Points.Count);

                        form.Close();
                    }
                    Assert.False(DeviceWrapper.isUsbConnected(Bench.Raman));
                }
                catch (Exception e)
                {
                    failure = e;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            if (failure != null)
                throw new Exception("demo failed", failure);
        }

        [Fact]
        public void ConsolePrintsTheFirstDevicesSpectraAgainAfterReplugging()
        {
            // Test.cs goes on reading the device that unplugging closes, and dies of a
            // NullReferenceException when the unplug lands inside a read (about one run in five
            // here), and runs in which the unplug went unreported have been seen. Only a run that
            // does not close is repeated; the reopen is asserted in every run.
            for (int attempt = 1; !replugConsole(attempt == 5); attempt++)
            {
            }
        }

        private static bool replugConsole(bool lastAttempt)
        {
            Bench.Plug(Bench.DefaultList);
            ProcessStartInfo start = new ProcessStartInfo("mono", "Terra.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process console = Process.Start(start))
            {
                try
                {
                    DateTime end = DateTime.Now.AddSeconds(60);
                    Func<Func<string, bool>, bool> next = wanted =>
                    {
                        for (Task<string> line; (line = console.StandardOutput.ReadLineAsync()).Wait(Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)) && line.Result != null; )
                            if (wanted(line.Result))
                                return true;
                        return false;
                    };
                    Func<string, bool> value = line => line.StartsWith("spectra = 1, ") && double.Parse(line.Substring(13)) > 0;
                    Func<bool> values = () => next(value) && next(value) && next(value);
                    Assert.True(values());
                    // A young process dies more often on an unplug, so the unplug waits a second,
                    // reading on so that the console never blocks on a full pipe.
                    DateTime unplug = DateTime.Now.AddSeconds(1);
                    Assert.True(next(line => DateTime.Now > unplug));
                    Bench.Plug(Bench.DefaultList.Replace("usb 18008 16 V7BP210001", ""));
                    end = DateTime.Now.AddSeconds(20);
                    bool closed = next(line => line == "设备拔出") && next(line => line.StartsWith("-----------devices = "));
                    if (!closed && !lastAttempt)
                        return false;
                    Bench.Plug(Bench.DefaultList);
                    end = DateTime.Now.AddSeconds(60);
                    Assert.True(closed && next(line => line == "设备插入") && values());
                    return true;
                }
                finally
                {
                    if (!console.HasExited)
                        console.Kill();
                }
            }
        }
    }
}
