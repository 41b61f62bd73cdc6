using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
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
        public void ConsolePrintsTheFirstDevicesSpectra()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "Terra.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true
            };
            using (Process console = Process.Start(start))
            {
                try
                {
                    string line;
                    int values = 0;
                    for (int read = 0; values < 3 && read < 1000 && (line = console.StandardOutput.ReadLine()) != null; read++)
                        if (line.StartsWith("spectra = 1, ") && double.Parse(line.Substring(13)) > 0)
                            values++;
                    Assert.Equal(3, values);
                }
                finally
                {
                    console.Kill();
                }
            }
        }
    }
}
