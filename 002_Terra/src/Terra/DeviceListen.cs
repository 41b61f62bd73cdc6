using System;

namespace Terra
{
    /// <summary>
    /// Carries a device event and raises the static count-changed event when ListenFlag is set to
    /// 1.
    /// </summary>
    public class DeviceListen
    {
        private int listenFlag;
        public int eventType { get; set; }
        public string sn { get; set; }
        public int ListenFlag { 
            get { return listenFlag; }
            set {
                // The event fires before the field is stored, and the handler resets the flag to 0
                // first; the assignment of 1 that follows therefore leaves the field at 1.
                if (value == 1) {
                    whenDeviceNumberChange();
                }
                listenFlag = value; 
            } 
        }

        /// <summary>
        /// Static, so one subscription receives changes from every DeviceListen instance; handlers
        /// get null instead of EventArgs.
        /// </summary>
        public static event DeviceNumberChanged OnNumberchanged;
        
        public delegate void DeviceNumberChanged(object sender, EventArgs e);

        private void whenDeviceNumberChange() {
            if (OnNumberchanged != null) {
                OnNumberchanged(this, null);
                // Re-entering the setter with 0 does not raise the event again, so there is no
                // recursion.
                ListenFlag = 0;
            }
        }

     }
}
