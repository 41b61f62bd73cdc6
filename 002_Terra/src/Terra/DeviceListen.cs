/*
 * Turns a write of 1 to ListenFlag into the static OnNumberchanged event, then resets the flag to
 * 0; with no subscriber the flag stays 1. The event is static, so subscribers hear every instance.
 */
using System;

namespace Terra
{
    public class DeviceListen
    {
        private int listenFlag;
        public int eventType { get; set; }
        public string sn { get; set; }
        public int ListenFlag { 
            get { return listenFlag; }
            set {
                // The field is stored before the event fires, so the handler's reset to 0 holds.
                listenFlag = value; 
                if (value == 1) {
                    whenDeviceNumberChange();
                }
            } 
        }

        public static event DeviceNumberChanged OnNumberchanged;
        
        public delegate void DeviceNumberChanged(object sender, EventArgs e);

        private void whenDeviceNumberChange() {
            if (OnNumberchanged != null) {
                // The sender is the instance and the EventArgs is null, so handlers must not use
                // e.
                OnNumberchanged(this, null);
                ListenFlag = 0;
            }
        }

     }
}
