namespace Terra
{
    /// <summary>
    /// Handler for a hot-plug event; sender is the listener that saw the change.
    /// </summary>
    public delegate void UsbDeviceEventHandler(object sender);

    /// <summary>
    /// Hot-plug listener handed out by DeviceWrapper.deviceListener; events are raised only
    /// between Start and Stop.
    /// </summary>
    public interface IUsbDeviceListener
    {
        event UsbDeviceEventHandler DeviceArrived;
        event UsbDeviceEventHandler DeviceRemoved;

        void Start();
        void Stop();
    }
}
