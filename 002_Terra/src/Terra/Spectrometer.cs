using System;

namespace Terra
{
    /// <summary>
    /// USB spectrometer. It speaks the same firmware protocol as Raman, whose HINA, HINN and HIN2
    /// branches serve spectrometer models, so it is a Raman built from a spectrometer table row.
    /// </summary>
    class Spectrometer : Raman
    {
        /// <summary>
        /// filed: type, index, sn, pixels, ratio, minimum integration, maximum integration,
        /// minimum read time, maximum intensity, vid, pid. Raman's fields add the excitation
        /// wavelength after the serial and the maximum laser power at the end.
        /// </summary>
        public Spectrometer(CommandControl Cmd, String[] filed)
            : base(Cmd, new String[] { filed[0], filed[1], filed[2], "785", filed[3], filed[4], filed[5], filed[6], filed[7], filed[8], filed[9], filed[10], "100" })
        {
            type = DeviceConfig.type_spectrometer;
        }
    }
}
