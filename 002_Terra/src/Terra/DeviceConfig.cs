/*
 * Static lookup tables for supported hardware: USB vendor and product ID arrays, firmware version
 * strings, category codes, per-model rows keyed by a four-character code in the first column, and
 * the codes that Device.isSupportCCDTEC matches against serial numbers. Every field is public
 * static and not readonly, so any code in the process can change them and all readers see the
 * change.
 */
namespace Terra
{
    public class DeviceConfig
    {
        /// <summary>
        /// Both arrays have five entries; vendor values repeat, so a vendor ID alone does not pick
        /// out one entry, while each product ID here is distinct.
        /// </summary>
        public static int[] vendorIds = new int[] { 18008, 18008, 1204, 1204 ,1155};
        public static int[] productIds = new int[] { 0x0010, 0x0030, 0x1004, 0x8613, 0x5740 };

        /// <summary>
        /// Ten exact version strings in descending order, with no ranges or wildcards.
        /// </summary>
        public static string[] FirmwareVersion_SupportBoardControl = new string[] {
            "2.5.1-1.5.3",
            "2.5.1-1.5.2",
            "2.5.1-1.5.1",
            "2.5.0-1.5.3",
            "2.5.0-1.5.2",
            "2.5.0-1.5.1",
            "2.4.0-1.5.3",
            "2.4.0-1.5.2",
            "2.4.0-1.5.1",
            "2.4.0-1.5.0"
        };

        /// <summary>
        /// Four category codes from 0 to 3, declared as mutable statics rather than constants, so
        /// they can't be used as switch case labels.
        /// </summary>
        public static int type_laser = 0;
        public static int type_spectrometer = 1;
        public static int type_raman = 2;
        public static int type_other = 3;

        /// <summary>
        /// Each row is a model code followed by two values held as strings; since this is a
        /// rectangular string[,], every row in a table must have exactly as many entries as the
        /// others or the file does not compile.
        /// </summary>
        public static string[,] lasers = new string[,] {
			{ "TB40" , "405", "100" },
			{ "TB48" , "488", "100" },
			{ "TB53" , "532", "100" },
			{ "TB63" , "633", "500" },
			{ "TB78" , "785", "500" },
			{ "TB83" , "830", "500" },
			{"TB10" , "1064", "500" }
        };
        /// <summary>
        /// Seven text entries per row, code first; the values must be parsed by whoever reads them.
        /// </summary>
        public static string[,] spectrometers = new string[, ] {
            { "RAPC" , "2048" , "2400" , "1" , "12000000" , "1" , "65535"},
            { "SPIN" , "2048" , "250" , "10" , "12000000" , "10" , "65535"},
            { "RAPI" , "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535"},
            { "RAPS" , "2048" , "250" , "10" , "12000000" , "10" , "65535"},
            { "RAPT" , "2048" , "250" , "10" , "12000000" , "10" , "65535"},
            { "RAPN" , "512" , "1200" , "0.005" , "12000000" , "0.25" , "65535"},
            { "TREC" , "2048" , "2400" , "1" , "12000000" , "1" , "65535"},
            { "TREI" , "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535"},
            { "TRES" , "2048" , "250" , "10" , "12000000" , "10" , "65535"},
            { "TRET" , "1024" , "213.3333333333333333" , "7" , "12000000" , "7" , "65535"},
            { "TREN" , "512" , "1200" , "0.005" , "12000000" , "0.25" , "65535"},
            { "MOSS" , "2048" , "250" , "10" , "12000000" , "10" , "65535"},
            { "MOST" , "1024" , "213.3333333333333333" , "7" , "12000000" , "7" , "65535"},
            { "MOSN" , "512" , "1200" , "0.005" , "12000000" , "0.25" , "65535"},
            { "GODZ" , "1042" , "213.3333333333333333" , "7" , "12000000" , "7" , "65535"},
            { "HINA" , "1042" , "213.3333333333333333" , "7" , "12000000" , "7" , "65535"},
            { "RAP4" , "4096" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535"},
            { "HINN" , "512" , "1200" , "0.005" , "12000000" , "0.25" , "65535"},
            { "HIN2" , "256" , "1200" , "0.005" , "12000000" , "0.25" , "65535"},
            { "GODP" , "1050" , "250" , "6" , "12000000" , "6" , "262143"},
            { "TRE4" , "4096" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535"},
            { "QCAM" , "512" , " 500" , " 0.0225" , " 12000000" , " 0.8925" , " 920000"},
            { "QMHS" , "512" , " 2400" , " 0.0025" , " 12000000" , "0.125" , " 65535"},


        };

        /// <summary>
        /// Nine entries per row with the code first; BAAP is the only code here also listed in
        /// ccdDevices.
        /// </summary>
        public static string[,] ramans = new string[,] {
            { "V7BP" , "785", "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535", "500"},
            { "B5AP" , "532", "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535", "100"},
            { "B5BP" , "532", "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535", "100"},
            { "B5CP" , "532", "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535", "100"},
            { "B7AP" , "785", "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535", "500"},
            { "B7BP" , "785", "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535", "500"},
            { "B7CP" , "785", "2048" , "2400" , "0.0225" , "12000000" , "0.8925" , "65535", "500"},
            { "BAAP" , "1064", "512" , "1200" , "0.005" , "12000000" , "0.25" , "65535", "500"},

        };

        public static string[,] Others = new string[,] {
			{ "SEER", "2048" , "2400", "0.0225" , "0.8925"},
			{ "BLUE", "2048" , "2400", "0.0225" , "0.8925"},
			{ "", "0" , "0", "0" , "0"},
        };


        /// <summary>
        /// Device.isSupportCCDTEC tests whether a serial contains any of these codes, so a code
        /// that is a substring of another model's code would also match that model's serials; each
        /// code here appears in spectrometers or ramans.
        /// </summary>
        public static string[] ccdDevices = new string[] {"BAAP","RAPN","TREN","MOSN","TRET","MOST","RAPT","GODZ"};
    }
}
