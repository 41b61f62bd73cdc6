// Stand-in for FTDI's FTD2XX_NET library, which no registry serves: only the members
// CameraSpectrometer calls. Each "ftdi <serial>" line of the device list (DeviceList.cs) shows
// as two FT2232H channels, "<serial>A" (UART) and "<serial>B" (FIFO), sharing one
// SimulatedCamera.
using System;
using System.Collections.Generic;
using System.Linq;
using Simulation;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_IO_ERROR,
            FT_OTHER_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_2232H
        }

        public enum FT_PURGE
        {
            FT_PURGE_RX = 1,
            FT_PURGE_TX = 2
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public string SerialNumber;
        }

        private SimulatedCamera camera;
        private bool isUart;

        private static IEnumerable<string> channels()
        {
            return DeviceList.Read("ftdi").SelectMany(line => new[] { line[1] + "A", line[1] + "B" });
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)channels().Count();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            string[] found = channels().ToArray();
            for (int i = 0; i < devicelist.Length && i < found.Length; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_2232H, SerialNumber = found[i] };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            if (!channels().Contains(serialnumber))
                return FT_STATUS.FT_OTHER_ERROR;
            camera = SimulatedCamera.Get(serialnumber.Substring(0, serialnumber.Length - 1));
            isUart = serialnumber.EndsWith("A");
            return FT_STATUS.FT_OK;
        }

        private FT_STATUS status()
        {
            if (camera == null)
                return FT_STATUS.FT_OTHER_ERROR;
            return DeviceList.IsPlugged("ftdi", camera.Serial) ? FT_STATUS.FT_OK : FT_STATUS.FT_IO_ERROR;
        }

        public FT_STATUS Close()
        {
            FT_STATUS result = status();
            camera = null;
            return result;
        }

        public FT_STATUS Purge(uint purgemask)
        {
            // A TX purge is ignored here, while FTDI's library clears the transmit buffer too.
            if (status() == FT_STATUS.FT_OK && (purgemask & (uint)FT_PURGE.FT_PURGE_RX) != 0)
                camera.Purge(isUart);
            return status();
        }

        public FT_STATUS SetBaudRate(uint BaudRate)
        {
            // The argument is ignored and only the connection status comes back; FTDI's library
            // sets the rate on the chip.
            return status();
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            return status();
        }

        public FT_STATUS SetFlowControl(ushort FlowControl, byte Xon, byte Xoff)
        {
            return status();
        }

        public FT_STATUS SetTimeouts(uint ReadTimeout, uint WriteTimeout)
        {
            return status();
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            FT_STATUS result = status();
            // Bytes written to the B channel are dropped here, with numBytesWritten left
            // untouched, while FTDI's library sends them.
            if (result == FT_STATUS.FT_OK && isUart)
            {
                camera.Packet(dataBuffer.Take(numBytesToWrite).ToArray());
                numBytesWritten = (uint)numBytesToWrite;
            }
            return result;
        }

        /// <summary>
        /// Returns at once with what is queued, 0 bytes when nothing is.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            FT_STATUS result = status();
            numBytesRead = result == FT_STATUS.FT_OK ? (uint)camera.Read(isUart, dataBuffer, (int)numBytesToRead) : 0;
            return result;
        }
    }
}
