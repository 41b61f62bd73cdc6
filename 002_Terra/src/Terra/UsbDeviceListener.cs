/*
 * Watches LibUsbDotNet plug and unplug notifications and raises DeviceArrived or DeviceRemoved for
 * devices whose ids appear in DeviceConfig. Start opens one notifier and subscribes; Stop
 * unsubscribes, disposes and clears it, so Start can run again.
 */
using System;
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using Terra.utils;
using System.Linq;

namespace Terra
{
    class UsbDeviceListener : IUsbDeviceListener
    {
        public event UsbDeviceEventHandler DeviceArrived;
        public event UsbDeviceEventHandler DeviceRemoved;

        private IDeviceNotifier usbDeviceNotifier;

        public void OnDeviceNotifyEvent(object sender, DeviceNotifyEventArgs e)
        {
            try
            {
                // Vendor and product ids are checked separately, so any listed vendor paired with
                // any listed product matches; other event types are ignored, and handlers get only
                // the listener, not the device.
                if (DeviceConfig.vendorIds != null && DeviceConfig.productIds != null && DeviceConfig.vendorIds.Contains(e.Device.IdVendor) && DeviceConfig.productIds.Contains(e.Device.IdProduct))
                    if (e.EventType == EventType.DeviceArrival)
                        DeviceArrived?.Invoke(this);
                    else if (e.EventType == EventType.DeviceRemoveComplete)
                        DeviceRemoved?.Invoke(this);
            }
            catch (Exception ex)
            {
                // Errors from matching or from handlers are logged here rather than passed into
                // the notifier callback.
                Utils.logToTxt("OnDeviceNotifyEvent error  =  " + (ex == null ? " null" : ex.Message));
            }
        }

        public void Start()
        {
            // Prevents a second notifier and a duplicate subscription on repeated Start calls.
            if (usbDeviceNotifier != null)
                return;

            usbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();
            usbDeviceNotifier.OnDeviceNotify += OnDeviceNotifyEvent;
        }

        public void Stop()
        {
            if (usbDeviceNotifier == null)
                return;

            usbDeviceNotifier.OnDeviceNotify -= OnDeviceNotifyEvent;
            (usbDeviceNotifier as IDisposable)?.Dispose();
            usbDeviceNotifier = null;
        }
    }
}
