/*
 * Talks to a USB spectrometer through LibUsbDotNet. The constructor opens one OUT and two IN
 * endpoints and reads the descriptor strings. Commands go out on endpoint 1 and their replies come
 * back on endpoint 1 IN, bulk data is read from endpoint 2, and setup packets travel over the
 * control endpoint. Each transfer method locks on the instance, and C# locks are reentrant, so
 * ForSerialNumber can hold the lock across its write and read while those methods take it again.
 * Failures are logged and reported by return value instead of being thrown.
 */
using Terra.utils;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using System;
using System.Text;
using System.Threading.Tasks;

namespace Terra
{
    public class CommandControl
    {
        private UsbDevice usbdevice;
        public string deviceManufacture;
        public string deviceSerial;
        public string deviceProductType;
        private UsbEndpointReader EP1reader;
        private UsbEndpointReader EP2reader;
        private UsbEndpointWriter EP1writer;

        /// <summary>
        /// Leaves every endpoint and the device null, so transfer calls on such an instance fall
        /// into their catch blocks.
        /// </summary>
        public CommandControl()
        {

        }

        public CommandControl(UsbDevice usbDevice)
        {
            EP1writer = usbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);//  Ep01 OUT = 0x01
            EP1reader = usbDevice.OpenEndpointReader(ReadEndpointID.Ep01);//  Ep01 IN = 0x81
            EP2reader = usbDevice.OpenEndpointReader(ReadEndpointID.Ep02);//   Ep02 IN = 0x82

            usbdevice = usbDevice;
            // The three descriptor strings are read once here and kept as public fields.
            deviceManufacture = usbDevice.Info.ManufacturerString;

            deviceSerial = usbDevice.Info.SerialString;

            deviceProductType = usbDevice.Info.ProductString;
        }


        /// <summary>
        /// Returns the first 10 characters of the ASCII-decoded reply, or null when the write
        /// fails, the read fails or anything throws. EP1Read hands back its whole 16-byte buffer,
        /// so a reply decodes to 16 characters, including unused trailing bytes, and is then cut to
        /// 10. A failed read gives an empty array, which decodes to an empty string and so returns
        /// null.
        /// </summary>
        public String ForSerialNumber()
        {
            byte[] cmd = new byte[2]; //新获取设备序列号的指令  GET_SN:     0x05, 0x00
            cmd[0] = 5;
            cmd[1] = 0;


            // The write and its reply are taken under one lock, so no other command comes between.
            lock (this)
            try
            {
                if (EP1Write(cmd, true))
                {
                    byte[] readback = EP1Read(true);
                    string serialNumber = Encoding.ASCII.GetString(readback);

                    if(serialNumber.Length>10)
                    return serialNumber.Substring(0,10);
                    return null;
                }
                Utils.logToTxt("ForSerialNumber send cmd fail");
                return null;
            }
            catch (Exception error)
            {
                Utils.logToTxt("ForSerialNumber error = " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Sleeps 50 ms first when isSleep is set, then writes with a 1000 ms timeout. Returns true
        /// only for a success-like ErrorCode; bytesWritten is not compared with cmd.Length.
        /// </summary>
        public bool EP1Write(byte[] cmd, bool isSleep)//cmd<--指令
        {
            lock (this)
            {
                try
                {
                    ErrorCode ec = ErrorCode.MonoApiError;
                    if (isSleep)
                    System.Threading.Thread.Sleep(50);
                    int bytesWritten;
                    ec = EP1writer.Write(cmd, 1000, out bytesWritten);

                    if (ec == ErrorCode.Success || ec == ErrorCode.Ok || ec == ErrorCode.None)
                    {
                        return true;
                    }

                    Utils.logToTxt("EP1Write ErrorCode = " + ec.ToString() + ", cmd = " + string.Join(",", cmd));
                    return false;
                }
                catch (Exception error)
                {
                    Utils.logToTxt("EP1Write error = " + error.Message + ", cmd = " + string.Join(",", cmd));
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads one reply into a fresh 16-byte buffer after an optional 10 ms pause, with a 1000
        /// ms timeout. The whole buffer is returned whatever bytesRead says, so bytes that were not
        /// read stay zero. Any failure yields an empty array rather than null.
        /// </summary>
        public byte[] EP1Read(bool isSleep)
        {
            lock(this)
            {
                try
                {
                    byte[] data = new byte[16];
                    if (isSleep)
                        System.Threading.Thread.Sleep(10);
                    int bytesRead;
                    ErrorCode ec = EP1reader.Read(data, 1000, out bytesRead);

                    if (ec == ErrorCode.Success || ec == ErrorCode.Ok || ec == ErrorCode.None)
                    {
                        return data;
                    }

                    Utils.logToTxt("EP1Read ErrorCode = " + ec.ToString());
                    
                }
                catch (Exception error)
                {
                    Utils.logToTxt("EP1Read error = " + error.Message);
                }
                return new byte[0];
            }
  
        }

        /// <summary>
        /// Reads length bytes from endpoint 2 on a thread-pool task and waits at most 2000 ms for
        /// it, the same as the read's own timeout. An error code returns null. A timeout also
        /// returns null and disposes EP2reader. An exception, including one rethrown by Wait from
        /// the task, returns an empty array.
        /// </summary>
        public byte[] EP2Read(int length)
        {
            lock (this)
            {
                int bytesRead;
                byte[] data;
                try
                {
                    data = new byte[length];
                    int timeout = 2000;

                    var task = Task.Run(() => EP2reader.Read(data, timeout, out bytesRead));
                    if (task.Wait(timeout))
                    {
                        ErrorCode ec = task.Result;
                        if (ec == ErrorCode.Success || ec == ErrorCode.Ok || ec == ErrorCode.None)
                        {
                            return data;
                        }
                        Utils.logToTxt("EP2Read ErrorCode = " + ec.ToString());
                        return null;
                    }
                    else
                    {
                        Utils.logToTxt("EP2Read timeout ");
                        EP2reader.Dispose();
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    Utils.logToTxt("EP2Read error = " + ex.Message);
                }

                return new byte[0];
            }
      
        }

        /// <summary>
        /// Sends the setup packet over the control endpoint into a buffer of bufferlength bytes. On
        /// success it returns that buffer whatever bytesRead says; a failure or an exception
        /// returns null.
        /// </summary>
        public byte[] GetEP0Data(UsbSetupPacket setupPacket, int bufferlength)
        {
            lock (this)
            {
                try
                {
                    byte[] temp = new byte[bufferlength];
                    int bytesRead;
                    if (usbdevice.ControlTransfer(ref setupPacket, temp, bufferlength, out bytesRead))
                        return temp;

                    Utils.logToTxt("GetEP0Data fail, cmd = " + setupPacket.Request.ToString());
                   
                }
                catch (Exception error)
                {
                    Utils.logToTxt("GetEP0Data error = " + error.Message + ", cmd="+ setupPacket.Request.ToString());
                }

                return null;
            }              
        }

        /// <summary>
        /// Disposes the three endpoints before closing the device. It takes no lock, so it does not
        /// wait for a transfer that is in progress.
        /// </summary>
        public void close()
        {
            EP1writer.Dispose();
            EP1reader.Dispose();
            EP2reader.Dispose();
            usbdevice.Close();
        }
    }
}
