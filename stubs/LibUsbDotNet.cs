// Stand-in for the LibUsbDotNet library, which no registry serves: only the members the SDK
// calls. Transfers go to the simulated devices of SimulatedUsbDevice.cs instead of a USB bus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using Simulation;

namespace LibUsbDotNet.Main
{
    public struct UsbSetupPacket
    {
        public byte RequestType;
        public byte Request;
        public short Value;
        public short Index;
        public short Length;
    }

    public enum ErrorCode
    {
        None = 0,
        Success = 0,
        Ok = 0,
        DeviceNotFound = -5,
        IoTimedOut = -7,
        MonoApiError = -9
    }

    public enum ReadEndpointID
    {
        Ep01 = 0x81,
        Ep02 = 0x82
    }

    public enum WriteEndpointID
    {
        Ep01 = 0x01
    }

    public class UsbRegistry
    {
        private readonly string serial;

        internal UsbRegistry(int vid, int pid, string serial)
        {
            Vid = vid;
            Pid = pid;
            this.serial = serial;
        }

        public int Vid { get; private set; }
        public int Pid { get; private set; }

        public bool Open(out UsbDevice device)
        {
            device = SimulatedUsbDevice.IsPlugged(serial) ? new UsbDevice(SimulatedUsbDevice.Get(serial)) : null;
            return device != null;
        }
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbDeviceInfo
    {
        internal UsbDeviceInfo(string serial)
        {
            // Fixed text and the first four characters of the serial, where LibUsbDotNet reads
            // these strings from the device's descriptors.
            ManufacturerString = "Simulated USB device";
            SerialString = serial;
            ProductString = serial.Substring(0, Math.Min(4, serial.Length));
        }

        public string ManufacturerString { get; private set; }
        public string SerialString { get; private set; }
        public string ProductString { get; private set; }
    }
}

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool ReleaseInterface(int interfaceID);
        bool Close();
    }

    public class UsbDevice
    {
        private readonly SimulatedUsbDevice device;
        private bool isOpen = true;

        internal UsbDevice(SimulatedUsbDevice device)
        {
            this.device = device;
            Info = new UsbDeviceInfo(device.Serial);
        }

        /// <summary>
        /// The usb lines of the device list, read anew on each call.
        /// </summary>
        public static UsbRegDeviceList AllDevices
        {
            get
            {
                UsbRegDeviceList list = new UsbRegDeviceList();
                foreach (string[] line in DeviceList.Read("usb").Where(line => line.Length == 4))
                    list.Add(new UsbRegistry(int.Parse(line[1]), int.Parse(line[2]), line[3]));
                return list;
            }
        }

        /// <summary>
        /// Empty here, while LibUsbDotNet's Exit frees the library's USB resources.
        /// </summary>
        public static void Exit() { }

        public UsbDeviceInfo Info { get; private set; }

        /// <summary>
        /// False once the handle is closed or the device unplugged; every transfer fails then.
        /// </summary>
        internal bool IsReachable
        {
            get { return isOpen && SimulatedUsbDevice.IsPlugged(device.Serial); }
        }

        internal SimulatedUsbDevice Device
        {
            get { return device; }
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpoint)
        {
            return new UsbEndpointReader(this, endpoint);
        }

        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpoint)
        {
            // The endpoint id is ignored, so every writer feeds the same command path, unlike
            // LibUsbDotNet, which opens the endpoint named.
            return new UsbEndpointWriter(this);
        }

        /// <summary>
        /// Vendor IN requests only, which is all the SDK sends.
        /// </summary>
        public bool ControlTransfer(ref UsbSetupPacket setupPacket, object buffer, int bufferLength, out int lengthTransferred)
        {
            lengthTransferred = 0;
            if (!IsReachable)
                return false;
            // RequestType, Value and Index are ignored, and the whole bufferLength is reported as
            // transferred, while LibUsbDotNet sends the setup packet and reports what the device
            // gave back.
            byte[] reply = device.Control(setupPacket.Request, bufferLength);
            Array.Copy(reply, (byte[])buffer, bufferLength);
            lengthTransferred = bufferLength;
            return true;
        }

        public bool Close()
        {
            isOpen = false;
            return true;
        }
    }

    public class UsbEndpointReader : IDisposable
    {
        private readonly UsbDevice owner;
        private readonly ReadEndpointID endpoint;
        private bool disposed;

        internal UsbEndpointReader(UsbDevice owner, ReadEndpointID endpoint)
        {
            this.owner = owner;
            this.endpoint = endpoint;
        }

        /// <summary>
        /// EP1 gives the next queued 16-byte reply, EP2 the frame asked for by the last 09
        /// command; with nothing to give the read times out at once.
        /// </summary>
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (disposed || !owner.IsReachable)
                return ErrorCode.DeviceNotFound;
            byte[] data = endpoint == ReadEndpointID.Ep01 ? owner.Device.ReadReply() : owner.Device.ReadFrame(buffer.Length);
            if (data == null)
                return ErrorCode.IoTimedOut;
            transferLength = Math.Min(buffer.Length, data.Length);
            Array.Copy(data, buffer, transferLength);
            return ErrorCode.Success;
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    public class UsbEndpointWriter : IDisposable
    {
        private readonly UsbDevice owner;
        private bool disposed;

        internal UsbEndpointWriter(UsbDevice owner)
        {
            this.owner = owner;
        }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (disposed || !owner.IsReachable)
                return ErrorCode.DeviceNotFound;
            // The timeout is ignored and the whole buffer is always taken at once, while
            // LibUsbDotNet may time out or send fewer bytes.
            owner.Device.Write(buffer);
            transferLength = buffer.Length;
            return ErrorCode.Success;
        }

        public void Dispose()
        {
            disposed = true;
        }
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public enum EventType
    {
        DeviceArrival,
        DeviceRemoveComplete
    }

    public class UsbDeviceNotifyInfo
    {
        internal UsbDeviceNotifyInfo(int vid, int pid)
        {
            IdVendor = vid;
            IdProduct = pid;
        }

        public int IdVendor { get; private set; }
        public int IdProduct { get; private set; }
    }

    public class DeviceNotifyEventArgs : EventArgs
    {
        internal DeviceNotifyEventArgs(UsbDeviceNotifyInfo device, EventType eventType)
        {
            Device = device;
            EventType = eventType;
        }

        public UsbDeviceNotifyInfo Device { get; private set; }
        public EventType EventType { get; private set; }
    }

    public interface IDeviceNotifier
    {
        event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;
    }

    public static class DeviceNotifier
    {
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            return new ListNotifier();
        }
    }

    /// <summary>
    /// Re-reads the device list about twice a second on a background thread and raises an event
    /// for each usb line added or removed, until disposed.
    /// </summary>
    class ListNotifier : IDeviceNotifier, IDisposable
    {
        private volatile bool running = true;

        public event EventHandler<DeviceNotifyEventArgs> OnDeviceNotify;

        public ListNotifier()
        {
            new Thread(watch) { IsBackground = true }.Start();
        }

        private void watch()
        {
            List<string> seen = usbLines();
            while (running)
            {
                Thread.Sleep(500);
                List<string> now = usbLines();
                foreach (string line in seen.Except(now))
                    raise(line, EventType.DeviceRemoveComplete);
                foreach (string line in now.Except(seen))
                    raise(line, EventType.DeviceArrival);
                seen = now;
            }
        }

        private static List<string> usbLines()
        {
            return DeviceList.Read("usb").Where(line => line.Length == 4).Select(line => string.Join(" ", line)).ToList();
        }

        private void raise(string line, EventType eventType)
        {
            string[] fields = line.Split(' ');
            EventHandler<DeviceNotifyEventArgs> handler = OnDeviceNotify;
            if (running && handler != null)
                handler(this, new DeviceNotifyEventArgs(new UsbDeviceNotifyInfo(int.Parse(fields[1]), int.Parse(fields[2])), eventType));
        }

        public void Dispose()
        {
            running = false;
        }
    }
}
