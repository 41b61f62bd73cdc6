/*
 * Runs the two front ends end to end against the simulated bench: the WinForms demo and the
 * console program. The demo test drives buttons on an STA thread, pumps messages, and checks chart
 * series, text boxes and frame counters to confirm that readings replace each other and that
 * stopping leaves no timer running. The console test runs Terra.exe under Mono in a
 * pseudo-terminal, replugs a device twice by rewriting the bench list, and reads output lines
 * against a moving deadline until the expected messages appear.
 */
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
using Simulation;
using Xunit;

namespace Terra.Tests
{
    [Collection(Bench.Closing)]
    public class ProgramTests
    {
        /// <summary>
        /// Keeps the message loop running for the given time so timers and control events fire on
        /// this thread.
        /// </summary>
        private static void pump(int milliseconds)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(10))
                Application.DoEvents();
        }

        [Fact]
        public void DemoChartsEveryDevice()
        {
            Exception failure = null;
            // WinForms and the ActiveX chart need an STA thread, so the test runs on its own and
            // passes any failure back to the caller.
            Thread ui = new Thread(() =>
            {
                try
                {
                    Bench.Plug(Bench.DefaultList);
                    using (MianForm form = new MianForm())
                    {
                        form.Show();
                        pump(200);
                        // The search covers nested controls, and indexing [0] throws if no control
                        // has that name.
                        Func<string, Control> find = name => form.Controls.Find(name, true)[0];
                        AxTChart chart = (AxTChart)find("spectraChart");
                        string[] serials = { "V7BP210001", "RAPC210002", "TB78210003", "10069" };
                        Assert.Equal(string.Concat(serials.Select(sn => sn + ", ")), find("txtSNs").Text);
                        Assert.Equal(serials, Enumerable.Range(0, 4).Select(i => chart.Series(i).Title));

                        ((Button)find("btnSignalDetect")).PerformClick();
                        // The third device sends no points, and its serial is expected in the
                        // null-spectrum box below.
                        Assert.Equal(new[] { 2048, 2048, 0, 2048 }, Enumerable.Range(0, 4).Select(i => chart.Series(i).Points.Count));

                        // The single reading's maximum serves as the reference for the ratio
                        // checked after timed detection.
                        float single = chart.Series(0).Points.Max(p => p.Y);

                        // Each reading replaces the last, and a second start leaves one timer a
                        // device, which stop ends.
                        find("txtIntegrationTime").Text = "30";
                        ((Button)find("btnDetect")).PerformClick();
                        ((Button)find("btnDetect")).PerformClick();
                        pump(3000);
                        ((Button)find("btnStopDetect")).PerformClick();
                        pump(300);
                        Assert.Equal(2048, chart.Series(0).Points.Count);
                        // After the integration time changes to 30, the peak height is expected to
                        // be about half of the single reading.
                        Assert.InRange(chart.Series(0).Points.Max(p => p.Y) / single, 0.4, 0.6);
                        Assert.Contains("TB78210003: ", find("txtNullSpectrum").Text);
                        int frames = SimulatedUsbDevice.Get("V7BP210001").FramesSent;
                        pump(500);
                        // An unchanged frame count after a further 500 ms shows that stop ended
                        // every timer, including the one from the second start.
                        Assert.Equal(frames, SimulatedUsbDevice.Get("V7BP210001").FramesSent);

                        form.Close();
                    }
                    // Closing the form must also close the USB connection.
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
            // The console waits for a key, which under Mono needs a terminal: script gives it one.
            Bench.Plug(Bench.DefaultList);
            // script -q -f -e -c runs the command inside a pseudo-terminal, flushing output as it
            // comes and returning the child's exit status.
            ProcessStartInfo start = new ProcessStartInfo("script", "-qfec \"mono Terra.exe\" /dev/null")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            // UTF-8 locale so the console's non-ASCII messages decode correctly through
            // StandardOutputEncoding.
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            start.EnvironmentVariables["TERM"] = "xterm";
            using (Process console = Process.Start(start))
            {
                try
                {
                    DateTime end = DateTime.Now.AddSeconds(60);
                    // Reads lines until one matches, the stream ends or the shared deadline
                    // passes; Math.Max stops a passed deadline from becoming a negative wait.
                    Func<Func<string, bool>, bool> next = wanted =>
                    {
                        for (Task<string> line; (line = console.StandardOutput.ReadLineAsync()).Wait(Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)) && line.Result != null; )
                            if (wanted(line.Result))
                                return true;
                        return false;
                    };
                    // The prefix is 13 characters long, so Substring(13) is the number that must
                    // be positive.
                    Func<string, bool> value = line => line.StartsWith("spectra = 1, ") && double.Parse(line.Substring(13)) > 0;
                    // Non-matching lines are skipped, so this needs three matching lines before
                    // the deadline, not three in a row.
                    Func<bool> values = () => next(value) && next(value) && next(value);
                    Assert.True(values());
                    // Unplugging closes the devices and plugging back reopens them, each time.
                    for (int replug = 0; replug < 2; replug++)
                    {
                        // Dropping the first device's entry from the list simulates unplugging it.
                        Bench.Plug(Bench.DefaultList.Replace("usb 18008 16 V7BP210001", ""));
                        end = DateTime.Now.AddSeconds(20);
                        Assert.True(next(line => line.Contains("设备拔出")) && next(line => line.Contains("-----------devices = ")));
                        Bench.Plug(Bench.DefaultList);
                        end = DateTime.Now.AddSeconds(60);
                        Assert.True(next(line => line.Contains("设备插入")) && values());
                    }
                    // A key ends the program; its output is read to the end meanwhile.
                    console.StandardInput.Write("x");
                    console.StandardInput.Flush();
                    end = DateTime.Now.AddSeconds(20);
                    // The predicate never matches, so this drains output until the program closes
                    // it or the deadline passes.
                    next(line => false);
                    Assert.True(console.WaitForExit(1000));
                }
                finally
                {
                    // Kills a process that is still running so a failed assertion leaves nothing
                    // behind.
                    if (!console.HasExited)
                        console.Kill();
                }
            }
        }
    }
}
