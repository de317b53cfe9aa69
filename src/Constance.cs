using System;
using System.Collections.Generic;

namespace BatteryTester_BT1100hd
{
    /// <summary>
    /// Every field that reads Properties.Settings.Default takes its value once, when this class is
    /// first used. Changing the settings later does not update these fields.
    /// </summary>
    public class Constance
    {
        /**
         * special used for Official publish
         * change true if this application will be released to customer
        */
        public static bool IS_PRODUCT = Properties.Settings.Default.Production;

        //Send data to device retry times, Timeout timer count is 3 second, so retry maybe use longer time than accept.
        public static int SEND_DATA_RETRY_TIMES = Properties.Settings.Default.SendDataRetryTimes;

        //Init device(/FwUpdate/clearProcess) retry times, Timeout timer count is 3 second, so retry maybe use longer time than accept.
        public static int INIT_DEVICE_RETRY_TIMES = Properties.Settings.Default.InitDeviceRetryTimes;

        // common encrypt key
        public static string ENCRYPT_KEY = "KEY_HERE"; // default encrypt key

        //show signed zone pop-up key, if user click 5 time or input this key, the signed zone will show.
        public static string SHOW_HIDDEN_KEY = "0000";

        /**
         * LANDAREN reference device info
        */
        
        //start-up device info
        public static ushort LANDAREN_STANDARD_PID = 0X5C0;

        public static ushort LANDAREN_STANDARD_VID = 0X4353;

        // public for display on setting page
        public static string sLANDAREN_STANDARD_PID;
        public static string sLANDAREN_STANDARD_VID;

        public static string sLANDAREN_BT2000_PID;
        public static string sLANDAREN_BT2000_VID;

        public static string sLANDAREN_BT2400_PID;
        public static string sLANDAREN_BT2400_VID;

        /// <summary>
        /// Formatted as four uppercase hex digits, so 0x5C0 gives "05C0" and 0x4353 gives "4353".
        /// LANDAREN_STANDARD_PID and LANDAREN_STANDARD_VID must stay declared above these lines for
        /// the same reason.
        /// </summary>
        public static string sLANDAREN_BT1100HD_PID = LANDAREN_STANDARD_PID.ToString("X4");
        public static string sLANDAREN_BT1100HD_VID = LANDAREN_STANDARD_VID.ToString("X4");


        //boot-loader device info
        public static ushort LANDAREN_BOOTLOADER_PID = 0X5C1;
        /// <summary>
        /// Shares the vendor ID of the standard device, so only the product ID (0x5C1 against
        /// 0x5C0) tells the boot-loader apart.
        /// </summary>
        public static ushort LANDAREN_BOOTLOADER_VID = 0X4353;
        public static string sLANDAREN_BOOTLOADER_PID;
        public static string sLANDAREN_BOOTLOADER_VID;

        /**
         * Device code, device string, company info
        */
        // product pattern
        public static string LANDAREN_PRODUCT_CODE_PATTERN { get; internal set; } = @"(BT1100HD)(\d{1}0{1})2239..30\d{2}3409[A-Z0-9]{2}[A-Z0-9]{12}";
        public static string MASH_NAME = Properties.Settings.Default._MASH_String;
        /// <summary>
        /// Same text as the literal first group of LANDAREN_PRODUCT_CODE_PATTERN, so change both
        /// together.
        /// </summary>
        public const string DEVICE_NAME = "BT1100HD";

        // Device Name - Brand code
        public static List<String> CUSTOMER_CODE { get; internal set; } = new List<string>
        {
            "00",
            "10",
            "20",
            "30",
            "40",
            "50",
            "90",
            "60",
            "70",
            "80",
            "99" // ETC
        };
        public static int DATA_LIMIT_NUMBER = Properties.Settings.Default.NumDataLimit;

        // device path in device manager
        public static string BATTERY_COPY_PATH = @"USB\VID_0911&PID_15A4\";

        // Signified output file folder name & report file name
        public static string BATTERYTESTER_SAVE_FOLDER = "ASH_BT1100HD";
        /// <summary>
        /// Unlike BATTERYTESTER_SAVE_FOLDER, this folder is created without the Hidden attribute.
        /// </summary>
        public static string BATTERYTESTER_COPY_SAVE_FOLDER = "ASH_BT1100HD_COPY";
        /// <summary>
        /// The escaped backslash leaves one trailing separator, giving BatteryTester\ at run time.
        /// </summary>
        public static string BATTERYTESTER_IMAGE_SAVE_FOLDER = "BatteryTester\\";
        public static string LAST_INDEX_FILE_NAME = "lastIndex.ini";
        public static string INI_LAST_INDEX_KEY = "lastIndex";
        public static string BATTERYTESTER_BT_REPORT_FILE_NAME = "BATT_Report";
        public static string BATTERYTESTER_SYSTEM_REPORT_FILE_NAME = "SYSTEM_Report";
        public static string BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME = "IN_Vehicle";
        public static string BATTERYTESTER_PACK_TEST_REPORT_FILE_NAME = "PACK_CURRENT";
        public static string BATTERYTESTER_TRUCK_TEST_REPORT_FILE_NAME = "TRUCK_BATTERY";
        public static string BATTERYTESTER_SS_REPORT_FILE_NAME = "SS_CURRENT";

        public static string BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME = "LOGGER_BT1100HD";

        // Define file type & operational variable
        public static string PREV_EXPORT_FILE_PATH_RECORD = "prevExportFilePath.ini";
        /// <summary>
        /// Dialog filter format is the display text, a bar, then semicolon-separated patterns.
        /// </summary>
        public static string EXCEL_FILTER = "Excel Worksheets|*.xls;*.xlsx;*.xlsz;*.xlsm;*.ods;,*.fds";
        public static string EXPORT_FILE_EXT = "xlsx";
        public static string IMPORT_FILE_EXT = "txt";
        /// <summary>
        /// The size written in this pattern matches IMPORT_IMAGE_WIDTH and IMPORT_IMAGE_HEIGHT, so
        /// keep them in step.
        /// </summary>
        public static string IMPORT_PRINT_TITLE_IMAGE_FILE_EXT = "config/*(384x80).png";
        public static string IMPORT_BIN_FILE_EXT = "bin";
        public static string DATE_FILE_EXT = "dat";
        public static string ENCRYPT_FILE_EXT = "dtr";
        public static string ENCRYPT_OUT_FILE = "encrypt";
        /// <summary>
        /// Built from BATTERYTESTER_SAVE_FOLDER and ENCRYPT_OUT_FILE, giving
        /// "ASH_BT1100HD_encrypt". Static initializers run in text order, so both must stay
        /// declared above or their values are still null here.
        /// </summary>
        public static string ENCRYPT_OUT_FILE_EXT = BATTERYTESTER_SAVE_FOLDER + "_" + ENCRYPT_OUT_FILE;
        public static string CONNECT_DEVICE = "Connected BT1100HD...Please do not plug out!";
        public static string ZIP_Password = Properties.Settings.Default._ZIP_Password;
        public static string currentFirmwareVersion = Properties.Settings.Default._CurrentFirmware;
        /* first time use BT1100HD to set Language related member */
        public static bool IS_FIRST_USE = true;

        // Number of columns present in given testing report file.
        public static int TEST_REPORT_COLUMN_NUMBER = 32;

        // version of excel installed on PC
        public static int availableExcelVersion = 0;

        public const int IMPORT_IMAGE_WIDTH = 384;
        public const int IMPORT_IMAGE_HEIGHT = 80;

        public static string sTimeOut = "90";

        // Verify with client
        public static string handshakeCmd = "0506090706090506090705";
    }
}
