/*
 * Opens every device the wrapper reports when the form is built, records each device's wavelengths
 * and serial number, and gives each device its own line series on the chart. Single detection
 * applies the integration time and averaging from the text boxes, then reads and plots one
 * spectrum per device in turn. Continuous detection applies the same settings and starts one 100
 * ms form timer per device, with the device index in the timer's Tag. Each tick reads a spectrum
 * and posts it to the captured UI context, which plots it or counts a failure. The devices list,
 * the wavelength list, the failure counts and the chart series all share the same index.
 */
namespace SDK_Demo_Net
{
    using System;
    using System.Windows.Forms;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Threading;
    using Terra;
    using System.Linq;
    using TeeChart;
    using Timer = System.Windows.Forms.Timer;
    
    public partial class MianForm : Form
    {
        private List<double[]> wavelengths;
        private List<int> nullSpectraTimes;
        private Timer[] spectrumTimers;
        /// <summary>
        /// Posted to by DoWork so that chart and label updates run on the thread that built the
        /// form.
        /// </summary>
        private SynchronizationContext _uiContext;
        private List<Device> devices = null;

        public MianForm()
        {
             _uiContext = SynchronizationContext.Current;
             InitializeComponent();
             this.FormClosing += new FormClosingEventHandler(onMainFormClosing);
             Control.CheckForIllegalCrossThreadCalls = false;
             // The false result for no devices is ignored, so devices may be null or empty.
             // readSettings then refuses a null list, and the loops skip an empty one.
             initDevice();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            Timer timer = sender as Timer;
            if (timer != null)
            {
                // Tag is the boxed device index assigned when the timer was created, and DoWork
                // unboxes it back to an int.
                DoWork(timer.Tag);
            }
        }

        void DoWork(object state)
        {

            SpectrumInfo spectrumInfo = new SpectrumInfo();
            spectrumInfo.Index = (int)state;
            // A null spectrum is not an error here; the posted callback counts it as a failed read
            // for this device.
            spectrumInfo.Spectrum = devices[spectrumInfo.Index].getSpectrum();
     

            // The SpectrumInfo is handed over as the post state rather than captured, so each post
            // carries its own index and spectrum.
            _uiContext.Post((sta) =>
            {
                var spectrumInfo1 = sta as SpectrumInfo;
                if (spectrumInfo1 != null)
                {
                    bool flagNullSpectrum = false;

                    if (spectrumInfo1.Spectrum == null)
                    {
                        nullSpectraTimes[spectrumInfo1.Index]++;
                        flagNullSpectrum = true;
                    }
                    else
                    {
                        refreshChart(spectrumInfo1.Spectrum, spectrumInfo1.Index);
                    }

                    // The label is rebuilt only after a failure and lists every device, for
                    // example "A: 0\r\nB: 3\r\n" after three failed reads on the second device.
                    if (flagNullSpectrum)
                    {
                        string str_nullSpectra = "";
                        for (int i = 0; i < devices.Count; i++)
                        {
                            str_nullSpectra += devices[i].serialNumber + ": " + nullSpectraTimes[i] + "\r\n";
                        }
                        txtNullSpectrum.Text = str_nullSpectra;
                    }
                }
            }, spectrumInfo);
        }

        public class SpectrumInfo
        {
            public int Index { get; set; }
            public double[] Spectrum { get; set; }
        }

        bool initDevice()
        {
            devices = DeviceWrapper.openAndReadAllDevices();

            if (devices == null || devices.Count == 0)
            {
                return false;
            }

            // All three collections are filled in device order, so position i in each refers to
            // devices[i].
            int count = devices.Count;
            nullSpectraTimes = new List<int>(count);
            wavelengths = new List<double[]>(count);
            string SNs = "";
            for (int i = 0; i < count; i++)
            {
                nullSpectraTimes.Add(0);
                wavelengths.Add(devices[i].getWavelengths());
                // Every serial number, the last one included, is followed by ", ".
                SNs += devices[i].serialNumber + ", ";
            }

            txtSNs.Text = SNs;

            initSeriesChart();

            return true;
        }

        void initSeriesChart()
        {
            spectraChart.Panel.Gradient.Visible = false;
            spectraChart.Walls.Back.Gradient.Visible = false;
            spectraChart.Walls.Back.Color = ColorToUint(Color.FromArgb(255, 255, 255));
            spectraChart.Legend.Color = ColorToUint(Color.FromArgb(0, 0, 0));
            spectraChart.Legend.DividingLines.Color = ColorToUint(Color.FromArgb(0, 0, 0));
            spectraChart.Aspect.View3D = false;
            // Clearing first makes series i line up with device i in the loop below.
            spectraChart.RemoveAllSeries();

            for (int i = 0; i < devices.Count; i++)
            {
                spectraChart.AddSeries(TeeChart.ESeriesClass.scLine);
                spectraChart.Series(i).Title = devices[i].serialNumber;
            }
        }

        void refreshChart(double[] spectrum, int index)
        {
            // A spectrum is plotted only if its point count matches that device's wavelengths;
            // otherwise it is dropped. It replaces the device's previous one.
            if (spectrum != null && index < wavelengths.Count && wavelengths[index].Length == spectrum.Length)
            {
                spectraChart.Series(index).Clear();
                // The count, then the y values (spectrum), then the x values (wavelengths), all of
                // the same length per the check above.
                spectraChart.Series(index).AddArray(wavelengths[index].Length, spectrum, wavelengths[index]);
            }
        }

        private void onMainFormClosing(object sender, FormClosingEventArgs e)
        {
            //Before closing the device object, all the devices in device array must be closed. 
            DeviceWrapper.closeAllDevices();
        }

        uint ColorToUint(Color color)
        {
            // Packs red into the low byte, green into the next and blue into the third, dropping
            // alpha; white gives 0xFFFFFF and pure red gives 255.
            return (uint)((color.R << 0) | (color.G << 8) | (color.B << 16));
        }

        /// <summary>
        /// The integration time and averaging in the boxes; false with no devices or with text that
        /// is not a number, which starts no detection.
        /// </summary>
        bool readSettings(out double integrationTime, out int averageTimes)
        {
            integrationTime = 0;
            averageTimes = 0;
            // The outputs are zeroed first because out parameters must be set on every path,
            // including when a parse short-circuits.
            return devices != null && double.TryParse(txtIntegrationTime.Text, out integrationTime) && int.TryParse(txtAverageTimes.Text, out averageTimes);
        }

        private void btnSignalDetect_Click(object sender, EventArgs e)
        {
            if (!readSettings(out double integrationTime, out int averageTimes))
                return;

            //分别获取每个光谱进行绘制
            for (int i = 0; i < devices.Count; i++)
            {
                // Settings are applied to each device just before its blocking read, so the
                // devices are read one after another.
                devices[i].setIntegrationTime(integrationTime);
                devices[i].setScansToAverage(averageTimes);
                var spectrum = devices[i].getSpectrum();
                refreshChart(spectrum, i);
            }
        }
        #region 连续光谱
        private void btnDetect_Click(object sender, EventArgs e)
        {
            if (!readSettings(out double integrationTime, out int averageTimes))
                return;
            // Timers of an earlier start are stopped first.
            btnStopDetect_Click(sender, e);

            for (int i = 0; i < devices.Count; i++)
            {
                //设置设备的积分时间和平均次数
                devices[i].setIntegrationTime(integrationTime);
                devices[i].setScansToAverage(averageTimes);
            }

            //如果是多个光谱，为每个光谱设置一个定时器，分别获取光谱
            spectrumTimers = new Timer[devices.Count];
            for (int i = 0; i < devices.Count; i++)
            {
                spectrumTimers[i] = new Timer();
                spectrumTimers[i].Tick += new EventHandler(Timer_Tick);
                spectrumTimers[i].Tag = i;
                // The interval is in milliseconds, and a tick whose read takes longer than this
                // delays the next tick.
                spectrumTimers[i].Interval = 100;
                spectrumTimers[i].Start();
            }



        }
        private void btnStopDetect_Click(object sender, EventArgs e)
        {
            if (spectrumTimers != null)
            {
                for (int i = 0; i < spectrumTimers.Length; i++)
                {
                    // After Stop no further ticks arrive. Setting the array to null below makes a
                    // repeated stop, or the stop at each new start, do nothing.
                    spectrumTimers[i].Stop();
                    spectrumTimers[i].Dispose();
                }

                spectrumTimers = null;
            }
        }
        #endregion

    }
}
