/*
 * Exposes a static facade over one shared UsbWrapper. Callers open the devices, then address each
 * one by integer index, and most methods look the Device up, forward the call, and return a
 * fallback (0, -1, false, null or a fixed constant) when the index has no device. Spectra come out
 * three ways: on demand through getSpectrum, through a Device-side ListenSpectrum callback, or on
 * the LabView path. On that path a background thread per device reads in a loop and raises the
 * static ListenEvent while that device still holds markers. The start, stop and loop methods share
 * spectrumHandlers and coordinate through its lock.
 */
using System;
using Terra;
using Terra.utils;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;

namespace Terra
{
    public class DeviceWrapper
    {
        /// <summary>
        /// windows应用SDK版本号
        /// </summary>
        public static string VERSION = "V_1.7.8";
        /// <summary>
        /// One shared listener instance; deviceListener hands every caller this same object.
        /// </summary>
        private static IUsbDeviceListener listener = new UsbDeviceListener();
        //设备对象
        private static UsbWrapper usbWrapper = new UsbWrapper();
        /// <summary>
        /// The indexes whose LabView streaming loop runs, one loop a device. A loop exits after its
        /// current read once its device has no markers left, and takes its index out under the
        /// same lock.
        /// </summary>
        private static HashSet<int> spectrumHandlers = new HashSet<int>();

        /// <summary>
        /// 控制打开摄像头功能，如果没有摄像头，可以关闭该功能
        /// </summary>
        /// <param name="isLoad"></param>
		public static void loadIR(bool isLoad)
        {
            // Only stores the flag in Constance; no device call is made here.
            Constance.isLoadCamera = isLoad;
        }

        /// <summary>
        /// 打开所有设备，返回设别列表
        /// </summary>
        /// <returns></returns>
        public static List<Device> openAndReadAllDevices()
        {
            // Calls InitDevices and returns its list; openAllDevices makes the same call but keeps
            // only the count.
            return usbWrapper.InitDevices();
        }

        /// <summary>
        /// 打开所有设备
        /// </summary>
        /// <returns></returns>
        public static int openAllDevices()
        {
            // Same open step as openAndReadAllDevices; the list is dropped and only its size
            // leaves this method.
            List<Device> deviceLists = usbWrapper.InitDevices();
            // A list count can't be negative, so this branch is the empty case: with no device
            // connected it logs and returns 0, the value the last return would also give.
            if (deviceLists.Count <= 0)
            {
                Utils.log("没有设备连接！");
                return 0;
            }
            return deviceLists.Count;
        }

        /// <summary>
        /// 获取设备对象
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public static Device getDevice(int index)
        {
            // Most wrappers below call this twice, once to test for null and once to make the
            // call, so each forwarded call does two index lookups on usbWrapper; a null here makes
            // the wrapper return its fallback.
            return usbWrapper.getDevice(index);
        }

        /// <summary>
        /// 关闭设备
        /// </summary>
        public static void closeAllDevices()
        {
            // Closes through usbWrapper only; spectrumHandlers and each device's LabView markers
            // are not touched here.
            usbWrapper.CloseAllDevice();
        }

        /// <summary>
        /// 设置库里面日志打印，在开发是建议打开
        /// </summary>
        /// <param name="isView"></param>
		public static void setLogView(bool isView)
        {
            // Global switch for Utils.log, which openAllDevices uses for its no-device message.
            Utils.isLog = isView;
        }

        public static IUsbDeviceListener deviceListener()
        {
            // Returns the same static instance on every call.
            return listener;
        }

        /// <summary>
        /// Callback contract for startListenSpectrum and stopListenSpectrum; unlike ListenEvent it
        /// carries the device index with each spectrum, so one implementation can tell several
        /// devices apart.
        /// </summary>
        public interface ListenSpectrum
        {
            void OnListenSpectrum(int DeviceIndex, double[] spectrum);
        }


        /// <summary>
        /// Empty handler attached once to ListenEvent so the event is never null when the loop
        /// raises it.
        /// </summary>
        public class SubscriberDemo
        {

            /// <summary>
            /// 最少两个参数， 1. deviceIndex , spectrum
            /// </summary>
            /// <param name="spectrum"></param>
            public void printf(double[] spectrum)
            {
            }
        }



        /// <summary>
        /// Delegate shape that maps a device index to a spectrum, the same signature as
        /// getSpectrum(int).
        /// </summary>
        public delegate double[] GetHandler(int deviceIndex);


        //定义委托
        public delegate void MyEntrust(double[] spectrum);

        /// <summary>
        /// Instance field on a class used only through static members; nothing reads or writes
        /// it.
        /// </summary>
        public MyEntrust myEntrust;

        //定义事件
        public static event MyEntrust ListenEvent = new SubscriberDemo().printf;

        /// <summary>
        /// 返回所有打开设备的序列号
        /// </summary>
        /// <returns></returns>
        public static string getSerialNumber(int DeviceIndex)
        {
            // Reads the serialNumber field held by the Device; getSerialString below instead asks
            // usbWrapper by index.
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).serialNumber;
            }

            return null;
        }

        /// <summary>
        /// 设置序列号
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="SerialNumber">2位数</param>
        /// <returns></returns>
        public static bool setSeiralNumber(int DeviceIndex, String SerialNumber)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Validity of the string is left to Device.setSerialNumber; besides the device's
                // own result, false also comes back for a missing index.
                return getDevice(DeviceIndex).setSerialNumber(SerialNumber);
            }

            return false;
        }

        /// <summary>
        /// 获取光谱仪的设备类型，type为0表示激光，type为1表示光谱仪，type为2表示拉曼
        /// </summary>
        /// <returns></returns>
        public static int getType(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).type;
            }
            // 0 is returned for a missing index, the same code getName treats as a laser.
            return 0;
        }

        /// <summary>
        /// 获取光谱仪的设备名称
        /// </summary>
        /// <returns></returns>

        public static String getName(int DeviceIndex)
        {
            // Example: type 1 gives "Spectrometer" and type 5 gives "Other"; a missing device
            // gives 0 from getType and so "Laser".
            int ret = getType(DeviceIndex);

            switch (ret)
            {
                case 0:
                    return "Laser";
                case 1:
                    return "Spectrometer";
                case 2:
                    return "Raman";
                default:
                    return "Other";


            }
        }

        /// <summary>
        /// 设置激发功能，该功能暂不使用
        /// </summary>
        public static bool setExcitedWaveLength(int DeviceIndex, int excitedWaveLength)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded unchanged; false means either a missing index or the device's own
                // refusal.
                return getDevice(DeviceIndex).setExcitedWaveLength(excitedWaveLength);
            }
            return false;
        }

        /// <summary>
        /// 获取设备pid
        /// </summary>
        /// <returns></returns>
        public static int getPid(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The id comes from the Device object; 0 stands for a missing index.
                return getDevice(DeviceIndex).Pid;
            }
            return 0;
        }

        /// <summary>
        /// 获取设备vid
        /// </summary>
        /// <returns></returns>
        public static int getVid(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).Vid;
            }
            return 0;
        }

        /// <summary>
        /// 获取设备厂商
        /// </summary>
        /// <returns></returns>
        public static String getManufactureString(int DeviceIndex)
        {
            // Goes to usbWrapper by index without the getDevice null test used elsewhere, so what
            // a missing index yields is up to usbWrapper.
            return usbWrapper.getManufactureString(DeviceIndex);
        }

        public static String getSerialString(int DeviceIndex)
        {
            // Asked of usbWrapper by index like getManufactureString, not read from the Device's
            // serialNumber field as in getSerialNumber.
            return usbWrapper.getSerialString(DeviceIndex);
        }

        /// <summary>
        /// 获取光谱仪产品的名称
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static String getProductString(int DeviceIndex)
        {
            // Same usbWrapper-by-index path as the two string getters above, with no null test
            // here.
            return usbWrapper.getProductString(DeviceIndex);
        }

        /// <summary>
        /// 设备是否支持快门边界控制
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool isSupportedBoarderControl(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Only a query; setIsSupportedBoarderControl changes the flag, and setMBOn,
                // setMBOff and isMBOn drive the level itself.
                return getDevice(DeviceIndex).isSupportedBoarderControl();
            }
            return false;
        }

        /// <summary>
        /// 是否支持快门控制
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="flag"></param>
        /// <returns></returns>
        public static bool setIsSupportedBoarderControl(int DeviceIndex, bool flag)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setIsSupportedBoarderControl(flag);
            }
            return false;
        }

        /// <summary>
        /// 边界控制，电平为高
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setMBOn(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Sets the level high; isMBOn reads it back.
                return getDevice(DeviceIndex).setMBOn();
            }
            return false;
        }

        /// <summary>
        /// 边界控制，电平为低
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setMBOff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setMBOff();
            }
            return false;
        }

        /// <summary>
        /// 边界电平状态高
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool isMBOn(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // false covers a missing index as well as a low level.
                return getDevice(DeviceIndex).isMBOn();
            }
            return false;
        }

        /// <summary>
        /// 获取光谱仪采样点数
        /// </summary>
        /// <returns></returns>
        public static int getNumberOfPixels(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The pixel count also bounds the pixel argument of getWavelength and
                // getWavenumber; 0 for a missing index.
                return getDevice(DeviceIndex).getNumberOfPixels();
            }
            return 0;
        }

        /// <summary>
        /// 获取光谱仪的最小积分时间
        /// </summary>
        /// <returns></returns>
        public static float getMinIntegrationTime(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getMinIntegrationTime();
            }
            return 0;
        }


        /// <summary>
        /// 获取光谱仪的最大积分时间
        /// </summary>
        /// <returns></returns>
        public static float getMaxIntegrationTime(int DeviceIndex)
        {
            // With a missing index both this and getMinIntegrationTime read 0.
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getMaxIntegrationTime();
            }
            return 0;
        }

        /// <summary>
        /// 获取光谱仪的最大信号值
        /// </summary>
        /// <returns></returns>
        public static int getmaxIntensity(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // 0 for a missing index.
                return getDevice(DeviceIndex).getmaxIntensity();
            }
            return 0;
        }


        /// <summary>
        /// 获取光谱仪数据读取的最小时间
        /// </summary>
        /// <returns></returns>
        public static float getMinReadDataTime(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; 0 for a missing index.
                return getDevice(DeviceIndex).getMinReadDataTime();
            }
            return 0;
        }

        /// <summary>
        /// 获取光谱仪存储到EEPROM文件中坏点的最大值
        /// </summary>
        /// <returns></returns>
        public static int getMaxThresholdOfPixels(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; 0 for a missing index.
                return getDevice(DeviceIndex).getMaxThresholdOfPixels();
            }
            return 0;
        }

        /// <summary>
        /// 获取光谱仪的狭缝信息
        /// </summary>
        /// <returns></returns>
        public static String getSlit(int DeivceIndex)
        {
            if (getDevice(DeivceIndex) != null)
                return usbWrapper.getDevice(DeivceIndex).getSlit();
            return null;
        }

        /// <summary>
        /// 设置光谱仪的狭缝信息
        /// </summary>
        /// <returns></returns>
        public static bool setSlit(int DeivceIndex, String Slit)
        {
            if (getDevice(DeivceIndex) != null)
                return usbWrapper.getDevice(DeivceIndex).setSlit(Slit);
            return false;
        }



        /// <summary>
        /// 获取光谱仪的固件版本
        /// </summary>
        /// <returns></returns>
        public static String getFirmwareVersion(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // firmwareVersion is a Device field read directly, while getFpgaVersion below asks
                // the device through a method.
                return getDevice(DeviceIndex).firmwareVersion;
            }
            return null;
        }

        /// <summary>
        /// 获取光谱仪的FPGA固件版本
        /// </summary>
        /// <returns></returns>
        public static String getFpgaVersion(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getFpgaVersion();
            }
            return null;
        }

        /// <summary>
        /// 设置光谱仪的固件版本
        /// </summary>
        /// <returns></returns>
        public static bool setFirmwareVersion(int DeviceIndex, String FirmwareVersion)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The version string goes to the device unchanged; false for a missing index.
                return getDevice(DeviceIndex).setFirmwareVersion(FirmwareVersion);
            }
            return false;
        }

        /// <summary>
        /// 获取光谱仪的波长数据
        /// </summary>
        /// <returns></returns>
        public static double[] getWavelengths(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // getWavelength indexes into the result of this same Device call; null for a
                // missing index.
                return getDevice(DeviceIndex).getWavelengths();
            }
            return null;
        }


        /// <summary>
        /// 获取指定点的波长值
        /// </summary>
        /// <param name="pixel">点</param>
        /// <returns></returns>
        public static double getWavelength(int DeviceIndex, int pixel)
        {
            // ret is -1 when no device is found, which makes the range test below fail for every
            // pixel, so a missing index also returns -1.
            int ret = (getDevice(DeviceIndex) == null) ? -1 : getDevice(DeviceIndex).getNumberOfPixels();
            // Example: with 2048 pixels, pixels 0 to 2047 pass; 2048 or -3 fail and the method
            // returns -1. The whole wavelength array is requested to read one element.
            if (pixel < ret && pixel >= 0)
            {
                if (getDevice(DeviceIndex) != null)
                {
                    return getDevice(DeviceIndex).getWavelengths()[pixel];
                }
            }
            // -1 stands for both an out-of-range pixel and a missing device.
            return -1;
        }

        /// <summary>
        /// 获取光谱仪的波数数据
        /// </summary>
        /// <returns></returns>
        public static double[] getWavenumbers(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getWavenumbers();
            }
            return null;
        }

        /// <summary>
        /// 根据点波数
        /// </summary>
        /// <param name="pixel"></param>
        /// <returns></returns>
        public static double getWavenumber(int DeviceIndex, int pixel)
        {
            // Same range rule as getWavelength, but it indexes the result of getWavenumbers.
            int ret = (getDevice(DeviceIndex) == null) ? -1 : getDevice(DeviceIndex).getNumberOfPixels();
            if (pixel < ret && pixel >= 0)
            {
                if (getDevice(DeviceIndex) != null)
                {
                    return getDevice(DeviceIndex).getWavenumbers()[pixel];
                }
            }
            return -1;
        }


        /// <summary>
        /// 打开监听光谱事件，在该事件里不建议加入复杂的函数，特别在UI处理方面尽量采用简单的方式处理，
        /// 因为该处理方式涉及到光谱获取过程
        /// </summary>
        /// <param name="ls"></param>
        public static void startListenSpectrum(int DeviceIndex, ListenSpectrum ls)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Handled entirely by the Device; this class keeps no record of ls, so it holds no
                // list of these listeners.
                getDevice(DeviceIndex).startListenSpectrum(ls);
            }
        }

        /// <summary>
        /// 关闭光谱监听
        /// </summary>
        /// <param name="ls"></param>
        public static void stopListenSpectrum(int DeviceIndex, ListenSpectrum ls)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Undoing the listener is likewise left to the Device.
                getDevice(DeviceIndex).stopListenSpectrum(ls);
            }
        }


        //特定场合使用的
        /// <summary>
        /// 打开监听光谱事件，在该事件里不建议加入复杂的函数，特别在UI处理方面尽量采用简单的方式处理，
        /// 因为该处理方式涉及到光谱获取过程
        /// </summary>
        public static void startListenSpectrumLabView(int DeviceIndex)
        {
            // A missing device means no marker is added and no thread is started.
            if (getDevice(DeviceIndex) != null)
            {
                // The lock makes adding the marker and claiming the index atomic against the
                // loop's count check and removal in handlerLabView; without it a start could add
                // its marker just after the loop saw zero, find the index still claimed, and leave
                // that marker with no thread to serve it.
                lock (spectrumHandlers)
                {
                    // 先把所有的添加进来
                    getDevice(DeviceIndex).listenSpectrumsLabView.Add(0);
                    // Each device has its own streaming thread; a start while it runs only adds a
                    // marker, which keeps it running.
                    if (spectrumHandlers.Add(DeviceIndex))
                    {
                        // Example: start, start, stop on device 1 leaves one marker and one
                        // running thread; a second stop empties the list and the thread exits
                        // after the read in progress.
                        Thread spectrumHandler = new Thread(new ParameterizedThreadStart(handlerLabView));
                        // Background so that a loop still running does not keep the process alive
                        // at exit.
                        spectrumHandler.IsBackground = true;
                        // The index is boxed into the thread argument and unboxed again in
                        // handlerLabView.
                        spectrumHandler.Start(DeviceIndex);
                    }
                }
            }
        }

        /// <summary>
        /// 关闭光谱监听
        /// </summary>
        public static void stopListenSpectrumLabView(int DeviceIndex)
        {
            // A missing device does nothing.
            if (getDevice(DeviceIndex) != null)
            {
                // Removes one 0 marker per call; the device's loop ends after its current read
                // once no markers remain, so starts and stops have to be paired.
                lock (spectrumHandlers)
                    getDevice(DeviceIndex).listenSpectrumsLabView.Remove(0);
            }
        }

        /// <summary>
        /// 监听处理线程
        /// </summary>
        /// <param name="arg"></param>
        public static void handlerLabView(Object arg)
        {
            // The cast unboxes the start argument; anything other than a boxed int throws
            // InvalidCastException.
            int DeviceIndex=(int)arg;
            // The device is looked up here and again on each pass of the loop.
            if (getDevice(DeviceIndex) != null)
            {
                // Each pass checks markers under the lock and reads outside it, so a stop or start
                // never waits for a read; a stop during a read takes effect at the next check.
                while (true)
                {
                    lock (spectrumHandlers)
                        if (getDevice(DeviceIndex).listenSpectrumsLabView.Count == 0)
                        {
                            // Taking the index out inside the same lock as the check means a start
                            // that comes after sees the index free and spawns a new thread.
                            spectrumHandlers.Remove(DeviceIndex);
                            return;
                        }
                    // The read runs outside the lock, and the loop has no sleep, so passes follow
                    // each other as fast as reads return.
                    double[] spectrum = getDevice(DeviceIndex).getSpectrum();
                    // ListenEvent is static and shared, so with several devices streaming, each
                    // subscriber gets every device's spectra on that device's thread, without the
                    // device index.
                    ListenEvent(spectrum);
                }
            }
        }

        /// <summary>
        /// 获取全部打开光谱仪的光谱数据
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, double[]> getSpectrumForAll()
        {
            // Handled wholly by usbWrapper, which picks the string keys; no per-index null check
            // applies.
            return usbWrapper.getSpectrumForAll();
        }

        /// <summary>
        /// 获取指定一个设备的光谱，后续可以返回对象数组
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double[] getSpectrum(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
               // The same Device call each LabView loop pass makes; null for a missing index.
               return getDevice(DeviceIndex).getSpectrum();
            }
            return null;
        }

        /// <summary>
        /// 设备重置一次光谱，后续可以返回对象数组
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double[] getResetSpectrum(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; null for a missing index.
                return getDevice(DeviceIndex).getResetSpectrum();
            }
            return null;
        }


        /// <summary>
        /// 检测光谱是否饱和
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool isSaturatedForCurrentSpectrum(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Asked of the device for its current spectrum; false also for a missing index.
                return getDevice(DeviceIndex).isSaturatedForCurrentSpectrum();
            }
            return false;
        }

        /// <summary>
        /// 检查获取的光谱是否有效
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool isSpectrumValid(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The check is the device's; false also for a missing index.
                return getDevice(DeviceIndex).isSpectrumValid();
            }
            return false;
        }

        /// <summary>
        /// 停止Spectrum
        /// </summary>
        /// <param name="DeviceIndex"></param>
        public static void stopSpectrum(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; a missing index does nothing.
                getDevice(DeviceIndex).stopSpectrum();
            }
        }

        /// <summary>
        /// 准备获取光谱，模式是USB2000+为0或者其他，同样是0时不延时，其他值理论上是3s左右
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>

        public static bool checkReadyForSpectrum(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Readiness is judged by the device; false for a missing index.
                return getDevice(DeviceIndex).checkReadyForSpectrum();
            }
            return false;
        }

        /// 以下多参函数数f(DeviceIndex,arg),调用都可以参考f(DeviceIndex)


        /// <summary>
        /// 设置平滑功能的窗口大小，奇数
        /// </summary>
        /// <param name="numberOfPixel">平滑窗口大小</param>
        public static void setBoxcarWidth(int DeviceIndex, int numberOfPixel)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The odd-width rule is not checked here; the width reaches the device unchanged.
                getDevice(DeviceIndex).setBoxcarWidth(numberOfPixel);
            }
        }

        /// <summary>
        /// 设置均值次数，一般设为0,即不需要均值功能
        /// </summary>
        /// <param name="numberOfScansToAverage"></param>
        public static void setScansToAverage(int DeviceIndex, int numberOfScansToAverage)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Passed unchanged; stopAveraging sends 0 through this same call.
                getDevice(DeviceIndex).setScansToAverage(numberOfScansToAverage);
            }
        }

        /// <summary>
        /// 设置积分时间
        /// </summary>
        /// <param name="time">积分时间，单位毫妙(ms)</param>
        /// <returns></returns>
        public static bool setIntegrationTime(int DeviceIndex, double time)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded unchanged; the limits from getMinIntegrationTime and
                // getMaxIntegrationTime are not applied here.
                return getDevice(DeviceIndex).setIntegrationTime(time);
            }
            return false;
        }

        /// <summary>
        /// 获取积分时间
        /// </summary>
        /// <returns>积分时间，单位毫妙</returns>
        public static double getIntegrationTime(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getIntegrationTime();
            }
            // -1 marks a missing index.
            return -1;
        }

        /// <summary>
        /// 停止平均
        /// </summary>
        public static void stopAveraging(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Same effect as setScansToAverage(DeviceIndex, 0).
                getDevice(DeviceIndex).setScansToAverage(0);
            }
        }

        /// <summary>
        /// 获取到光谱仪内存储坏点信息
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static int[] getBadpoint(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Calls Device.getBadPoint; null for a missing index.
                return getDevice(DeviceIndex).getBadPoint();
            }
            return null;
        }

        /// <summary>
        /// 设置坏点的数据
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="BadPoint">eg: 1246    1248    1252    1255</param>
        /// <returns></returns>
        public static bool setBadpoint(int DeviceIndex, String BadPoint)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The string goes to the device as given; parsing it is left to the Device.
                return getDevice(DeviceIndex).setBadPoint(BadPoint);
            }
            return false;
        }

        /// <summary>
        /// 获取到非线性级数
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static int getNonlinearOrder(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getNonlinearOrder();
            }
            return 0;
        }

        /// <summary>
        /// 设置非线性级数
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="NonlinearOrder"></param>
        /// <returns></returns>
        public static bool setNonlinearOrder(int DeviceIndex, String NonlinearOrder)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The order is passed as a string though getNonlinearOrder returns an int;
                // conversion is left to the Device.
                return getDevice(DeviceIndex).setNonlinearOrder(NonlinearOrder);
            }
            return false;
        }

        /// <summary>
        /// 获取到光谱仪内存储的波长校正系数
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double[] getWavelengthCalicoeff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getWavelengthCalicoeff();
            }
            return null;
        }

        /// <summary>
        /// 设置波长校正系数，一旦设置正确，光谱仪会自行重启
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="WavelengthCalicoeff"></param>
        /// <returns></returns>
        public static bool setWavelengthCalicoeff(int DeviceIndex, String[] WavelengthCalicoeff)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Each element is passed as text; parsing is left to the Device.
                return getDevice(DeviceIndex).setWavelengthCalicoeff(WavelengthCalicoeff);
            }
            return false;
        }


        public static bool setWavelengthCalicoeff(int DeviceIndex, String WavelengthCalicoeff)
        {
            // Example: "1.1,2.2,3.3" becomes three strings, with no trimming, so "1.1, 2.2" yields
            // " 2.2". The split runs before the device check, so a null string throws
            // NullReferenceException for any index.
            String[] WavelengthCalicoeffs = WavelengthCalicoeff.Split(',');
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setWavelengthCalicoeff(WavelengthCalicoeffs);
            }
            return false;
        }

        /// <summary>
        /// 获取到光谱仪内存储的非线性校正系数
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double[] getNonLinearCalicoeff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // null for a missing index.
                return getDevice(DeviceIndex).getNonLinearCalicoeff();
            }
            return null;
        }

        /// <summary>
        /// 未开发功能
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double[] getYCaliCoeff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getYCaliCoeff();
            }
            return null;
        }

        /// <summary>
        /// 设置非线性校正系数，一旦设置正确，光谱仪会自行重启
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="NonLinearCalicoeff"></param>
        /// <returns></returns>
        public static bool setNonLinearCalicoeff(int DeviceIndex, String[] NonLinearCalicoeff)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Coefficients go to the device as strings; false for a missing index.
                return getDevice(DeviceIndex).setNonLinearCalicoeff(NonLinearCalicoeff);
            }
            return false;
        }

        /// <summary>
        /// 未开发功能
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="YCaliCoeff"></param>
        /// <returns></returns>
        public static bool setYCaliCoeff(int DeviceIndex, String[] YCaliCoeff)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setYCaliCoeff(YCaliCoeff);
            }
            return false;
        }

        //设置触发方式：0为内部触发;1为软件触发;3为硬件触发
        public static bool setTriggerMode(int DeviceIndex, int TriggerMode)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The mode is not checked here, so a value outside those listed still reaches the
                // device.
                return getDevice(DeviceIndex).setTriggerMode(TriggerMode);
            }
            return false;
        }

        /// <summary>
        /// 这个方法USB系统暂不支持
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="enable"></param>
        /// <returns></returns>
        public static bool setTriggerDelayEnable(int DeviceIndex, bool enable)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; false for a missing index.
                return getDevice(DeviceIndex).setTriggerDelayEnable(enable);
            }
            return false;
        }

        /// <summary>
        /// 这个方法USB系统暂不支持
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="delayTime"></param>
        /// <returns></returns>
        public static bool setTriggerDelayTime(int DeviceIndex, double delayTime)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setTriggerDelayTime(delayTime);
            }
            return false;
        }


        /// <summary>
        /// 这个方法USB系统暂不支持
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double getTriggerDelayTime(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // 0 for a missing index.
                return getDevice(DeviceIndex).getTriggerDelayTime();
            }
            return 0;
        }

        #region ZynkReadLasers
        /// <summary>
        /// // 设置激光器开，注意：该方法保留接口，非必接方法
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setLaserAllOn(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; false for a missing index.
                return getDevice(DeviceIndex).setLaserAllOn();
            }
            return false;
        }

        /// <summary>
        /// 设置激光器关闭
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setLaserAllOff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setLaserAllOff();
            }
            return false;
        }

        /// <summary>
        /// 设置激光器功率
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="power"></param>
        /// <returns></returns>
        public static bool setLaserPower(int DeviceIndex, int power)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // power is passed as given; no clamp against getMaxLaserPower is applied here.
                return getDevice(DeviceIndex).setLaserPower(power);
            }
            return false;
        }

        /// <summary>
        /// 设置激光器PWM， 注意设置激光器正确使用顺寻：先设置正确的电流、激光周期、TEC温度值；再设置激光为ON，最后设置PWM功率
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="power"></param>
        /// <returns></returns>
        public static bool setLaserPWM(int DeviceIndex, int number)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Sends one command; the setup order described above is up to the caller and is
                // not enforced here.
                return getDevice(DeviceIndex).setLaserPWM(number);
            }
            return false;
        }


        /// <summary>
        /// 设置激光器PWM， 注意设置激光器正确使用顺寻：先设置正确的电流、激光周期、TEC温度值；再设置激光为ON，最后设置PWM功率
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="power"></param>
        /// <returns></returns>
        public static bool setLaserPWMCorrect(int DeviceIndex, int number)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Same argument as setLaserPWM, but routed to Device.setLaserPWMCorrect.
                return getDevice(DeviceIndex).setLaserPWMCorrect(number);
            }
            return false;
        }

        /// <summary>
        /// 设置激光器LD 为ON
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setLDOn(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; false for a missing index.
                return getDevice(DeviceIndex).setLDOn();
            }

            return false;
        }


        /// <summary>
        /// 设置激光器LD 为OFF
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setLDOff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setLDOff();
            }
            return false;
        }

        /// <summary>
        /// 设置激光器功率为ON
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setLaserPowerOn(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; false for a missing index.
                return getDevice(DeviceIndex).setLaserPowerOn();
            }

            return false;
        }

        /// <summary>
        /// 设置激光器功率为OFF
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setLaserPowerOff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setLaserPowerOff();
            }

            return false;
        }

        /// <summary>
        /// 设置激光器TEC 为ON
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setTECOn(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; false for a missing index.
                return getDevice(DeviceIndex).setTECOn();
            }

            return false;
        }

        /// <summary>
        /// 设置激光器TEC 为OFF；已经废弃该功能
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setTECOff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setTECOff();
            }

            return false;
        }

        /// <summary>
        /// 读取激光器状态
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static byte[] readLaserState(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Raw state bytes from the device, not decoded here; null for a missing index.
                return getDevice(DeviceIndex).readLaserState();
            }

            return null;
        }

        /// <summary>
        /// 设置激光器电流
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="current"></param>
         public static bool setLaserCurrent(int DeviceIndex, int current)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // current is passed as given; false for a missing index.
                return getDevice(DeviceIndex).setLaserCurrent(current);
            }
            return false;
        }


        /// <summary>
        /// 设置激光器的周期
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="Period"></param>
        /// <returns></returns>
        public static bool setLaserPeriod(int DeviceIndex, int Period)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Period is passed as given; false for a missing index.
                return getDevice(DeviceIndex).setLaserPeriod(Period);
            }
            return false;
        }

        /// <summary>
        /// 设置激光器的TEC的温度
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="Period"></param>
        /// <returns></returns>
        public static bool setTECTemperature(int DeviceIndex, int Temperature)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Temperature is passed as given; false for a missing index.
                return getDevice(DeviceIndex).setTECTemperature(Temperature);
            }
            return false;
        }

        /// <summary>
        /// 获取激光器的激光波长
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="Laserwavelength"></param>
        /// <returns></returns>
        public static int getLaserWavelength(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getLaserWavelength();
            }
            // Unlike the 0, -1 or null fallbacks elsewhere, a missing index here yields the
            // constant 785.
            return 785;
        }


        /// <summary>
        /// 设置激光器的激光波长
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="Laserwavelength"></param>
        /// <returns></returns>
        public static bool setLaserWavelength(int DeviceIndex, string Laserwavelength)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The wavelength is set as a string but read back by getLaserWavelength as an int;
                // conversion happens in the Device.
                return getDevice(DeviceIndex).setLaserWavelength(Laserwavelength);
            }
            return false;
        }

        /// <summary>
        /// 获取激光功率校准系数
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double[] getPowerCalicoeff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // null for a missing index.
                return getDevice(DeviceIndex).getPowerCalicoeff();
            }
            return null;
        }

        /// <summary>
        /// 设置激光功率校准系数
        /// </summary>
        /// <param name="PowerCalicoeff"></param>
        /// <returns></returns>
        public static bool setPowerCalicoeff(int DeviceIndex, String PowerCalicoeff)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Takes one string; unlike setWavelengthCalicoeff there is no overload that splits
                // on commas.
                return getDevice(DeviceIndex).setPowerCalicoeff(PowerCalicoeff);
            }
            return false;
        }

        /// <summary>
        /// 获取最大激光功率，以mw为单位
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static int getMaxLaserPower(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // maxLaserPower is a Device field read directly.
                return getDevice(DeviceIndex).maxLaserPower;
            }

            // A missing index yields the fixed 500.
            return 500;
        }



        #endregion

        /// <summary>
        /// 获取积分比
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double getIntegrationRatio(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).getIntegrationRatio();
            }

            // A missing index yields the fixed 2400.
            return 2400;
        }

        #region CCD TEC



        /// <summary>
        /// 判断光谱仪的CCDTEC功能是否可用，目前只有HR2000+,QENage,HRS,PlasmaHR开始已经支持
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool isSupportCCDTEC(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // A per-device support flag; the CCD TEC setters below are forwarded whether or
                // not it is true.
                return getDevice(DeviceIndex).isSupportCCDTEC();
            }
            return false;
        }
        /// <summary>
        /// 为CCDTEC打开电源
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>

        public static bool setCCDTECPowerOn(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; false for a missing index.
                return getDevice(DeviceIndex).setCCDTECPowerOn();
            }
            return false;

        }

        /// <summary>
        /// 为CCDTEC关电源
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setCCDTECPowerOff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setCCDTECPowerOff();
            }
            return false;

        }

        /// <summary>
        /// CCD的TEC功能使能
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>    
        public static bool setCCDTECEnable(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Forwarded to the device; false for a missing index.
                return getDevice(DeviceIndex).setCCDTECEnable();
            }
            return false;

        }



        /// <summary>
        /// CCD的TEC功能失效
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setCCDTECUnable(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                return getDevice(DeviceIndex).setCCDTECUnable();
            }
            return false;

        }


        /// <summary>
        /// 为CCD设置工作温度
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool setCCDTECTemperature(int DeviceIndex, int Temperature)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Temperature is passed as given; false for a missing index.
                return getDevice(DeviceIndex).setCCDTECTemperature(Temperature);
            }
            return false;

        }

        /// <summary>
        /// 获取CCDTEC系统的状态
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static byte[] getCCDTECState(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Raw state bytes, not decoded here; null for a missing index.
                return getDevice(DeviceIndex).getCCDTECState();
            }
            return null;

        }

        /// <summary>
        /// 获取CCDTEC系统的温度
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static float getCCDTECTemperature(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // 0 for a missing index.
                return getDevice(DeviceIndex).getCCDTECTemperature();
            }
            return 0;

        }

        /// <summary>
        /// 判断CCDTEC系统是否执行成功
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static bool isCCDTECSuccess(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // The result comes from the device; false also for a missing index.
                return getDevice(DeviceIndex).isCCDTECSuccess();
            }
            return false;

        }
        #endregion

        /// <summary>
        /// 是否倒转光谱
        /// </summary>
        /// <param name="DeviceIndex"></param>
        public static void setReverseSpectrum(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Takes no argument, so each call is the whole request, and nothing is reported
                // back either way.
                getDevice(DeviceIndex).setReverseSpectrum();
                return;
            }
        }


        /// <summary>
        /// YJ光谱仪独有的定标系数.该功能目前用不到
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="yjCoeff"></param>
        /// <returns></returns>

        public static bool setYJCalicoeff(int DeviceIndex, String[] yjCoeff)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Coefficients go to the device as strings; false for a missing index.
                return getDevice(DeviceIndex).setYJCalicoeff(yjCoeff);
            }

            return false;
        }

        /// <summary>
        /// 获取YJ光谱仪独有的定标系数
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns></returns>
        public static double[] getYJCalicoeff(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // null for a missing index.
                return getDevice(DeviceIndex).getYJCalicoeff();
            }
            return null;
        }



        /// <summary>
        /// 根据索引获取点的波数值
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static double getWavenumberAtIndex(int DeviceIndex, double index)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // index is a double, so fractional positions reach the device unrounded; 0 for a
                // missing index.
                return getDevice(DeviceIndex).getWavenumberAtIndex(index);
            }
            return 0;

        }




        #region 柔性AS7263控制

        //如下接口只有Flex_AS7263支持调用

        /// <summary>
        /// APS 只有这个硬件在使用
        /// </summary>
        /// <returns></returns>
        public static byte[] universalDataRead(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // Raw bytes; this class does no framing or length check.
                return getDevice(DeviceIndex).universalDataRead();
            }

            return null;
        }

        public static bool universalDataWrite(int DeviceIndex, byte[] data)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // data is forwarded unchecked, null included; false for a missing index.
                return getDevice(DeviceIndex).universalDataWrite(data);
            }
            return false;

        }


        #endregion

        /// <summary>
        /// 判断是否连接
        /// </summary>
        /// <param name="DeviceIndex"></param>
        /// <returns>true：连接</returns>
        public static Boolean isUsbConnected(int DeviceIndex)
        {
            if (getDevice(DeviceIndex) != null)
            {
                // false both for a missing index and for a device reporting no connection.
                return getDevice(DeviceIndex).isUsbConnected();
            }

            return false;
        }
    }


}
