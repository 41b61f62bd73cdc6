/*
 * Discovers USB instruments, wraps them as Device objects and manages their lifetime. InitDevices
 * runs first: it opens each registered USB device whose vendor and product IDs appear in
 * DeviceConfig, reads its serial through a CommandControl and picks a Laser, Spectrometer, Raman
 * or Others wrapper from the DeviceConfig tables, then may append a camera device. The resulting
 * devices list feeds getDevice, getSpectrumForAll and CloseAllDevice, while usblist keeps the raw
 * opened handles for the string getters and for closing. Notifier events, subscribed at
 * construction, update the shared DeviceListen and mark removed devices as disconnected.
 */
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using Terra.utils;

namespace Terra
{
    class UsbWrapper
    {
        /// <summary>
        /// Wrappers in discovery order; each one's index is the list size at the moment it was
        /// created, so list position and getIndex() agree after InitDevices.
        /// </summary>
        private List<Device> devices = new List<Device>();
        /// <summary>
        /// Raw handles, one per device that passed the ID filter and opened, whether or not any
        /// table matched it; CloseAllDevice releases these.
        /// </summary>
        private List<UsbDevice> usblist = new List<UsbDevice>();
        /// <summary>
        /// Opened as the wrapper is constructed, so plug events can arrive even before InitDevices
        /// runs.
        /// </summary>
        IDeviceNotifier usbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();
        /// <summary>
        /// Written by the notification handler with the event type, serial and a raised flag, for
        /// whatever polls it.
        /// </summary>
        private DeviceListen listener = new DeviceListen();

        public UsbWrapper()
        {
            usbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
        }

        /// <summary>
        /// Clears both lists and the log first, so each call rebuilds the device set from the
        /// current USB registry.
        /// </summary>
        public List<Device> InitDevices()
        {
            devices.Clear();
            usblist.Clear();
            Utils.clearLog();

            UsbRegDeviceList allDevices = UsbDevice.AllDevices;

            foreach (UsbRegistry usbRegistry in allDevices)
            {
                Utils.log(allDevices.Count + ", " + usbRegistry.Vid + ", " + usbRegistry.Pid);

                UsbDevice device = null;

                // Vendor and product IDs are checked independently: any listed vendor ID combined
                // with any listed product ID passes.
                if (DeviceConfig.vendorIds.Contains(usbRegistry.Vid) && DeviceConfig.productIds.Contains(usbRegistry.Pid))
                {
                    bool isOpen = usbRegistry.Open(out device);

                    Utils.log("isOpen = " + isOpen);

                    if (isOpen)
                    {
                        // Counts matches across the laser, spectrometer and Raman tables; each
                        // table stops at its first matching row, but one serial can match rows in
                        // several tables and so produce several wrappers sharing the same control.
                        int mark = 0;

                        CommandControl control = new CommandControl(device);

                        string serialNumber = control.ForSerialNumber();
                        string targetSerialNumber = "";

                        if (!string.IsNullOrEmpty(serialNumber))
                        {
                            // Only the first four characters of the serial are kept. Spectrometer,
                            // Raman and Others entries are matched against this prefix, while
                            // lasers are matched against the full serial.
                            targetSerialNumber = serialNumber.Substring(0, 4);
                        }
                        else
                        {
                            // A null serial becomes empty so the Contains calls below have a
                            // string to search.
                            serialNumber = "";
                        }

                        // Laser column 0 is searched for anywhere in the full serial. For example,
                        // with two wrappers already found, a match gets param[1] = "2", which is
                        // also its position once added.
                        for (int i = 0; i < DeviceConfig.lasers.GetLength(0); i++)
                        {
                            if (serialNumber.Contains(DeviceConfig.lasers[i, 0]))
                            {
                                String[] param = {
                        DeviceConfig.type_laser.ToString(), //0
                        devices.Count.ToString(),//1 index
                        serialNumber,//2 sn
                        DeviceConfig.lasers[i,1],//3model
                        usbRegistry.Vid.ToString(),//4 vid
                        usbRegistry.Pid.ToString(),//5 pid
                        DeviceConfig.lasers[i,2]//6 标志
                    };
                                Laser laser = new Laser(control, param);
                                devices.Add(laser);
                                mark++;
                                break;
                            }
                        }
                        // Spectrometer column 0 must be contained in the four-character prefix;
                        // columns 1 to 6 are passed through in order, followed by vid and pid.
                        for (int i = 0; i < DeviceConfig.spectrometers.GetLength(0); i++)
                        {
                            if (targetSerialNumber.Contains(DeviceConfig.spectrometers[i, 0]))
                            {
                                String[] param = {
                    DeviceConfig.type_spectrometer.ToString(),//0
                    devices.Count.ToString(),//1 index
                    serialNumber,//2 sn
                    DeviceConfig.spectrometers[i,1],//3
                    DeviceConfig.spectrometers[i,2],//4
                    DeviceConfig.spectrometers[i,3],//5
                    DeviceConfig.spectrometers[i,4],//6
                    DeviceConfig.spectrometers[i,5],//7
                    DeviceConfig.spectrometers[i,6],//8
                    usbRegistry.Vid.ToString(),//9 vid
                    usbRegistry.Pid.ToString()//10 pid
                    };
                                Spectrometer spectrometer = new Spectrometer(control, param);
                                devices.Add(spectrometer);
                                mark++;
                                break;
                            }
                        }
                        // Raman rows pass columns 1 to 7, then vid and pid, and column 8 last at
                        // param[12], so the layout differs from the spectrometer one.
                        for (int i = 0; i < DeviceConfig.ramans.GetLength(0); i++)
                        {
                            if (targetSerialNumber.Contains(DeviceConfig.ramans[i, 0]))
                            {
                                String[] param = {
                    DeviceConfig.type_raman.ToString(),//0
                    devices.Count.ToString(),//1 index
                    serialNumber,//2 sn
                    DeviceConfig.ramans[i,1],//3
                    DeviceConfig.ramans[i,2],//4
                    DeviceConfig.ramans[i,3],//5
                    DeviceConfig.ramans[i,4],//6
                    DeviceConfig.ramans[i,5],//7
                    DeviceConfig.ramans[i,6],//8
                    DeviceConfig.ramans[i,7],//9
                    usbRegistry.Vid.ToString(),//10 vid
                    usbRegistry.Pid.ToString(),//11 pid
                    DeviceConfig.ramans[i,8]//12
                    };
                                Raman raman = new Raman(control, param);
                                devices.Add(raman);
                                mark++;
                                break;
                            }
                        }

                        Utils.logToTxt("SerialNumber == " + serialNumber);

                        // Others rows are tried only when no earlier table matched. Both branches
                        // keep the handle, even when no Others row matches, so usblist can hold
                        // handles with no wrapper.
                        if (mark != 0)
                        {
                            usblist.Add(device);
                        }
                        else
                        {
                            for (int i = 0; i < DeviceConfig.Others.GetLength(0); i++)
                            {
                                if (targetSerialNumber.Contains(DeviceConfig.Others[i, 0]))
                                {
                                    String[] param = {
                    DeviceConfig.type_other.ToString(),//0
                    devices.Count.ToString(),//1 index
                    serialNumber,//2 sn
                    DeviceConfig.Others[i,1],//3
                    DeviceConfig.Others[i,2],//4
                    DeviceConfig.Others[i,3],//5
                    DeviceConfig.Others[i,4],//6
                    usbRegistry.Vid.ToString(),//7 vid
                    usbRegistry.Pid.ToString()//8 pid
                    };
                                    Others others = new Others(control, param);
                                    devices.Add(others);
                                    break;
                                }
                            }

                            usblist.Add(device);
                        }
                    }
                }
            }

            Utils.logToTxt("devices-size = " + devices.Count);

            //sdk
            try
            {
                // Runs only when the flag is set. The Wi-Fi device is tried first; the FTDI probe
                // runs only when connecting fails, so a device that connects but fails init adds
                // nothing. Both take devices.Count as their index, keeping position and index
                // aligned.
                if (Constance.isLoadCamera)
                {
                    WifiDevice wifiDevice = new WifiDevice();
                    bool isConnectSuccess = wifiDevice.connect();
                    Console.WriteLine("isConnectSuccess = " + isConnectSuccess);
                    if (isConnectSuccess)
                    {
                        bool isInitSuccess = wifiDevice.init(devices.Count);
                        Console.WriteLine("isInitSuccess = " + isInitSuccess);

                        if (isInitSuccess)
                            devices.Add(wifiDevice);

                    }

                    if (!isConnectSuccess)
                    {
                        FTD2XX_NET.FTDI myFtdiDevice = new FTD2XX_NET.FTDI();
                        uint ftdiDeviceCount = 0;

                        myFtdiDevice.GetNumberOfDevices(ref ftdiDeviceCount);

                        Console.WriteLine("FtdiDeviceCount = " + ftdiDeviceCount);

                        if (ftdiDeviceCount > 0)
                        {
                            CameraSpectrometer cameraSpectrometer = new CameraSpectrometer(devices.Count);
                            devices.Add(cameraSpectrometer);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the camera path is logged and swallowed, so the USB devices
                // found above are still returned.
                Utils.logToTxt("加载红外光谱仪失败");

            }

            return devices;
        }

        /// <summary>
        /// Searches by getIndex() rather than list position; returns null when the list is empty or
        /// no index matches.
        /// </summary>
        public Device getDevice(int DeviceIndex)
        {
            if (devices == null || devices.Count == 0) return null;

            Device dev = null;

            foreach (Device device in devices)
            {
                if (DeviceIndex == device.getIndex())
                {
                    dev = device;
                    break;
                }
            }

            return dev;
        }

        /// <summary>
        /// Reads every device in parallel, one thread each, and blocks until all of them have
        /// reported.
        /// </summary>
        public Dictionary<String, double[]> getSpectrumForAll()
        {
            var spectra = new Dictionary<String, double[]>();

            // Incremented only inside the lock; the waiting loop reads it with Volatile.Read.
            int deviceCount = 0;

            foreach (Device temp in devices)
            {
                // Copied into a local so each thread's lambda captures its own device.
                var device = temp;
                new System.Threading.Thread(() =>
                {
                    // A read that throws counts as a failed read, null, so the count still comes.
                    double[] spectrum = null;
                    try { spectrum = device.getSpectrum(); } catch (Exception) { }
                    lock (spectra)
                    {
                        // Spectra are keyed by serial number, so devices sharing a serial leave
                        // one entry.
                        spectra[device.serialNumber] = spectrum;
                        deviceCount++;
                    }
                }).Start();
            }

            // Polls every 2 ms with no timeout, so the call returns only after every read has
            // returned or thrown; with an empty list it returns an empty dictionary at once.
            while (System.Threading.Volatile.Read(ref deviceCount) != devices.Count)
            {
                System.Threading.Thread.Sleep(2);
            }

            return spectra;
        }

        /// <summary>
        /// The handler is detached and the notifier disposed first, so it is no longer called
        /// during the steps below; then wrappers close, raw handles are released, and
        /// UsbDevice.Exit shuts the library down last. Neither list is cleared.
        /// </summary>
        public void CloseAllDevice()
        {
            Utils.logToTxt("CloseAllDevice");
            usbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;

            if (usbDeviceNotifier is IDisposable)
            {
                ((IDisposable)usbDeviceNotifier).Dispose();
            }
            foreach (Device dev in devices)
            {
                dev.close();
            }

            foreach (UsbDevice dev in usblist)
            {
                // Handles exposing IUsbDevice release interface 0 and close through that
                // interface; every handle then gets the general Close as well.
                if (dev is IUsbDevice)
                {
                    IUsbDevice wholeUsbDevice = dev as IUsbDevice;
                    wholeUsbDevice.ReleaseInterface(0);
                    wholeUsbDevice.Close();
                }
                dev.Close();
            }
            UsbDevice.Exit();

            Console.WriteLine("-----------devices = " + devices.Count + ", " + usblist.Count);

        }

        /// <summary>
        /// Acts only on devices whose vendor and product IDs are both listed; any exception,
        /// including one from querying a wrapper, is logged and not passed back to the notifier.
        /// </summary>
        public void OnDeviceNotifyEvent(Object sender, DeviceNotifyEventArgs e)
        {

            try
            {
                Utils.logToTxt("OnDeviceNotifyEvent ----- vid = " + e.Device.IdVendor + ", pid = " + e.Device.IdProduct + ", type = " + e.EventType);

                if (DeviceConfig.vendorIds != null && DeviceConfig.productIds != null
                    && DeviceConfig.vendorIds.Contains(e.Device.IdVendor) && DeviceConfig.productIds.Contains(e.Device.IdProduct))
                {

                    if (e.EventType == EventType.DeviceRemoveComplete)
                    {
                        string sn = "";
                        // Among wrappers sharing the vid and pid, the first whose
                        // getSerialNumber() now returns null is taken as the removed one: it is
                        // marked disconnected and its cached serial reported. If every match still
                        // answers, sn ends as the last serial returned.
                        foreach (var dev in devices)
                        {
                            if (dev.Vid == e.Device.IdVendor && dev.Pid == e.Device.IdProduct)
                            {
                                sn = dev.getSerialNumber();
                                if (sn == null)
                                {
                                    sn = dev.serialNumber;
                                    dev.isConnected = false;
                                    Utils.logToTxt(sn + " disconnected ");
                                    break;
                                }
                            }
                        }

                        // Inside this removal branch the test always yields 1; the flag is written
                        // after eventType and sn.
                        listener.eventType = (e.EventType == EventType.DeviceArrival) ? 0 : 1;
                        listener.sn = sn;
                        listener.ListenFlag = 1;

                        Utils.logToTxt("device changed EventType = " + e.EventType + ", sn = " + sn);

                        if (sn.Equals("")) return;
                    }

                    // On arrival only the flag is raised; eventType and sn keep whatever the last
                    // removal stored.
                    if (e.EventType == EventType.DeviceArrival)
                        listener.ListenFlag = 1;
                }
            }
            catch (Exception e1)
            {
                Utils.logToTxt("OnDeviceNotifyEvent error  =  " + (e1 == null ? " null" : e1.Message));
            }
        }

        /// <summary>
        /// DeviceIndex is a position in usblist, which follows open order and is not tied to a
        /// Device's index; an empty list gives an empty string, and an index past the end throws.
        /// </summary>
        public String getManufactureString(int DeviceIndex)
        {
            return usblist.Count > 0 ? usblist[DeviceIndex].Info.ManufacturerString : "";
        }

        /// <summary>
        /// Same lookup as getManufactureString, returning the USB serial descriptor string.
        /// </summary>
        public String getSerialString(int DeviceIndex)
        {
            return usblist.Count > 0 ? usblist[DeviceIndex].Info.SerialString : "";

        }

        /// <summary>
        /// Same lookup as getManufactureString, returning the USB product descriptor string.
        /// </summary>
        public String getProductString(int DeviceIndex)
        {
            return usblist.Count > 0 ? usblist[DeviceIndex].Info.ProductString : "";
        }
    }
}
