/*
 * Drives a serial-connected tester over one fixed port setting (115200 baud, no parity, 8 data
 * bits, one stop bit). It finds candidate COM ports through WMI by PID and VID, handshakes with
 * each until one returns an accepted product code, and stores that port in the static
 * sComPortName, which every later command reopens. getDeviceTestData sends the read request and
 * leaves the reply to cbPortDataReceived, which gathers records until the header count is met and
 * hands the text to Convert2HTMLAndSave to save one HTML report per report type, raising events
 * along the way. RewriteFlash handshakes again and streams a padded firmware image in 4096-byte
 * sectors, with DataReceivedHandler filling sReceiveString and ReadData waiting for each
 * '@'-terminated reply. Detection state, port name and device type are static and shared by all
 * instances, while objPort, sReceiveString and iCMD are overwritten by each command started on an
 * instance.
 */
using BatteryTester_BT1100hd.DeviceDataConverter;
using DotNet.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BatteryTester_BT1100hd.DeviceCommand
{
    class Command
    {
        #region variable for RS232 control
        /// <summary>
        /// Sent by getDeviceTestData; the reply's first line is a header whose text from character
        /// 2 up to the first '\r' is the record count that cbPortDataReceived waits for.
        /// </summary>
        private const string RECEIVE_DATA_COMMAND = "r^\r";
        private const char RENEW_DATE_COMMAND = 'b';
        /// <summary>
        /// Probe written by TryHandshake; only the first comma-separated field of the reply is
        /// passed on to HandshakeVerification.
        /// </summary>
        private const string CHECK_DEVICE_IS_LANDAREN_COMMAND = "zf\r";
        /// <summary>
        /// Written by doEraseDeviceData, which then waits until a reply containing '\r' arrives.
        /// </summary>
        private const string ERASE_DEVICE_DATA_COMMAND = "call\r";
        private const string SEND_PRINT_TITLE_TO_DEVICE_COMMAND = "p";
        private const string SEND_END_TO_PRINT_TITLE_TO_DEVICE_COMMAND = "@";
        private const string ERASE_PRINT_TITLE = "g";
        private const string BREAKLINE_CHAR = "0D";
        /// <summary>
        /// Written by doBootLoader, which closes the port right after the write without reading any
        /// reply.
        /// </summary>
        private const string CHANGE_TO_BOOTLOADER_MODE_COMMAND = "d^\r";
        private const string SIGN_OF_DATA_IS_FULL = "full";
        private const Parity DEFAULT_PARITY = Parity.None;
        private const StopBits DEFAULT_STOPBITES = StopBits.One;
        private const int DATA_TYPE = 8;
        private const int BAUD_RATE = 115200;
        /// <summary>
        /// TryHandshake sleeps 200 ms per retry and stops once its counter passes this value, so a
        /// silent port gets five extra reads and is dropped after about 1.2 s of sleeping.
        /// </summary>
        private const int GET_DEVICE_STATUS_RETRY_TIMES = 5;
        /// <summary>
        /// While set, isDeviceAvailable reports no device at once, without any USB lookup or serial
        /// traffic.
        /// </summary>
        public static bool isUpdating = false;
        private DateTime startTiming;
        /// <summary>
        /// Seconds of silence tolerated by the erase wait and by cbPortDataReceived; each use
        /// resets startTiming as it goes.
        /// </summary>
        private int timeoutTime = 10;
        private SerialPort objPort = null;
        /// <summary>
        /// Accumulates serial text for the current command; getDeviceTestData and RewriteFlash
        /// reset it to empty, and ReadData clears it after each complete reply.
        /// </summary>
        private string sReceiveString = null;
        /// <summary>
        /// Picks the branch cbPortDataReceived runs once a complete reply is in; only
        /// COMMAND_TYPE_GET_DATA leads to report conversion.
        /// </summary>
        private COMMAND_TYPE iCMD = COMMAND_TYPE.COMMAND_TYPE_INIT;

        /// <summary>
        /// Set by ScanComNamesByPIDVID as soon as a matching COM port is seen, before any
        /// handshake; cleared by Dispose and by a failed isDeviceAvailable.
        /// </summary>
        private static bool isDetected = false;
        /// <summary>
        /// True while cbPortDataReceived is polling for the read reply and cleared once a complete
        /// reply is recognised.
        /// </summary>
        private static bool isStartTransmission = false;

        /// <summary>
        /// Port chosen by DetectAndHandshake or RewriteFlash. Every command method refuses to run
        /// while it is null or empty, and a non-empty value makes DetectAndHandshake skip the
        /// handshake.
        /// </summary>
        public static string sComPortName = null;
        static private string sHtml = null;
        /// <summary>
        /// Rebuilt on each conversion, keyed by report type number, holding the HTML fragments
        /// gathered for that type.
        /// </summary>
        public Dictionary<int, string> dictTempHTML = null;
        public static DEVICE_TYPE emDeviceType = DEVICE_TYPE.INIT;

        /// <summary>
        /// didEndReceivedDate fires with true only after a non-empty read has been converted and
        /// saved; didErrorReceivedDate on port, timeout or conversion failure;
        /// didReceivedProgressDate with a percentage while records are still arriving;
        /// didEmptyReceivedDate when the header reports zero records.
        /// </summary>
        public delegate void didEndReceivedDateByHTMLString(bool bReceiveStatus);
        public event didEndReceivedDateByHTMLString didEndReceivedDate;

        public delegate void didErrorDeceivedDate();
        public event didErrorDeceivedDate didErrorReceivedDate;

        public delegate void didReceivedProgress(int iPercent);
        public event didReceivedProgress didReceivedProgressDate;

        public delegate void willConnectedDevice();
        public event willConnectedDevice willConnectedLANDARENDevice;

        public delegate void didEndReceivedDateEmpty();
        public event didEndReceivedDateEmpty didEmptyReceivedDate;
        
        private readonly object balanceLock = new object();

        /// <summary>
        /// Reset to zero whenever a read finishes or fails.
        /// </summary>
        static private int iLineNumber = 0;
        #endregion
        public Command()
        {
        }

        ~Command()
        {

        }

        /// <summary>
        /// Reads the shared static flag, so every instance sees the same value.
        /// </summary>
        public bool detected
        {
            get { return isDetected; }
        }

        public bool isStartTransmiss
        {
            get { return isStartTransmission; }
        }

        public DEVICE_TYPE devicetype
        {
            get { return emDeviceType; }
        }

        /// <summary>
        /// Resets only the shared detection flag and suppresses finalization of this instance;
        /// objPort is left as it is.
        /// </summary>
        public void Dispose()
        {
            isDetected = false;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Starts an asynchronous read: it opens the port and sends the request, and everything
        /// after that happens in cbPortDataReceived on the port's event thread, so the method
        /// returns before any data arrives. Open failures are reported through didErrorReceivedDate
        /// rather than thrown.
        /// </summary>
        public void getDeviceTestData()
        {
            try
            {
                if (Command.sComPortName == null || Command.sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new System.IO.IOException("com port not avaliable");
                }

                objPort = new SerialPort(sComPortName,
                                        BAUD_RATE, DEFAULT_PARITY, 
                                        DATA_TYPE, DEFAULT_STOPBITES);

                objPort.Encoding = Encoding.UTF8;
                // Attached before the request is written so the reply goes to cbPortDataReceived,
                // which detaches both handlers again when it finishes or times out.
                objPort.DataReceived += new SerialDataReceivedEventHandler(cbPortDataReceived);
                objPort.ErrorReceived += new SerialErrorReceivedEventHandler(cbPortErrorReceived);
                objPort.Open();
                // Starts the buffer empty so the header parse in cbPortDataReceived sees only this
                // reply.
                sReceiveString = "";
                if (objPort.IsOpen)
                {
                    // Set before the write so the handler takes the conversion branch once the
                    // data is complete.
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_DATA;
                    objPort.Write(RECEIVE_DATA_COMMAND);
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new System.IO.IOException("device port is not open");
                }
            }
            catch (IOException e)
            {
                Logger.e(e.ToString());
                didErrorReceivedDate();
            }
        }

        /// <summary>
        /// Writes the mode-change command and closes the port at once, reading nothing back. Errors
        /// are only logged, so the caller gets no signal of failure.
        /// </summary>
        public void doBootLoader()
        {
            try
            {
                if (sComPortName == null || sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new System.IO.IOException("com port not avaliable");
                }

                objPort = new SerialPort(sComPortName,
                                        BAUD_RATE, DEFAULT_PARITY,
                                        DATA_TYPE, DEFAULT_STOPBITES);

                objPort.Encoding = Encoding.UTF8;
                objPort.Open();
                sReceiveString = null;

                if (objPort.IsOpen)
                {
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_DATA;
                    objPort.Write(CHANGE_TO_BOOTLOADER_MODE_COMMAND);
                    objPort.Close();
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new System.IO.IOException("device port is not open");
                }
            }
            catch (System.IO.IOException e)
            {
                Logger.e(e.Message);
            }
        }

        //check LANDAREN_Standard or BOOTLOADER be the custom device
        public bool isDeviceAvailable()
        {
            if (isUpdating) return false;

            PnPEntityInfo[] PnPEntityInfo = EZUSB.WhoUsbDevice(Constance.LANDAREN_BOOTLOADER_VID, Constance.LANDAREN_BOOTLOADER_PID);
            if (PnPEntityInfo != null)
            {
                emDeviceType = DEVICE_TYPE.BOOTLOAD_ONLY;
                return true;
            }

            if (DetectAndHandshake(Constance.sLANDAREN_BT1100HD_PID, Constance.sLANDAREN_BT1100HD_VID))
            {
                Constance.CONNECT_DEVICE = "BT1100HD";
                return true;
            }
            else
            {
                emDeviceType = DEVICE_TYPE.INIT;
                sComPortName = null;
                isDetected = false;
                return false;
            }
        }

        /// <summary>
        /// Opens the given port briefly, sends the probe and collects text until a '\r' arrives or
        /// the retries run out, then passes the first comma-separated field to
        /// HandshakeVerification. The port is closed in finally whenever it is open, and any
        /// exception yields false.
        /// </summary>
        public bool TryHandshake(string sPort)
        {
            SerialPort mySerialPort = null;
            Logger.i("get com port list {0}", sPort);

            try
            {
                int tryCount = 0;
                iCMD = COMMAND_TYPE.COMMAND_TYPE_GET_STATUS;
                mySerialPort = new SerialPort(sPort, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                mySerialPort.Encoding = Encoding.UTF8;
                // ReadExisting returns whatever is buffered without waiting, so this timeout does
                // not bound the loop below; the retry count does.
                mySerialPort.ReadTimeout = 2000;
                Console.WriteLine(mySerialPort.IsOpen.ToString());
                mySerialPort.Open();
                mySerialPort.Write(CHECK_DEVICE_IS_LANDAREN_COMMAND);
                Logger.i(sPort + " write:zf\r");
                // Often empty this soon after the write; the loop keeps appending reads until the
                // text contains a '\r'.
                string Response = mySerialPort.ReadExisting();
                Logger.i("first handshake result:" + Response);
                while (Response.Length == 0 || !Response.Contains("\r"))
                {
                    Thread.Sleep(200);
                    tryCount += 1;
                    if (tryCount > GET_DEVICE_STATUS_RETRY_TIMES)
                        break;

                    Response += mySerialPort.ReadExisting();
                    Logger.i("retry get result:" + Response + ", " + tryCount);
                }
                Logger.i("final handshake result:" + Response);
                // If no '\r' ever arrived the partial text is still split and checked; an empty
                // reply splits into one empty field, which returns false.
                string[] fields = Response.Split(',');
                string productCode = fields[0];
                if (fields.Length > 0 && !string.IsNullOrEmpty(productCode))
                {
                    return HandshakeVerification(productCode);
                }
                return false; // Handshake failed;
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                return false;
            }
            finally
            {
                if (mySerialPort != null && mySerialPort.IsOpen)
                {
                    mySerialPort.Close();
                }
            }
        }

        /// <summary>
        /// Accepts the code only when the product-code pattern matches, its first group equals the
        /// expected model string and its second group is listed in Constance.CUSTOMER_CODE. On
        /// success it also sets the shared device type to READWRITE and stores the firmware version
        /// as a side effect.
        /// </summary>
        private bool HandshakeVerification(string response)
        {
            try
            {
                Match match = Regex.Match(response, Constance.LANDAREN_PRODUCT_CODE_PATTERN);
                if (match.Success)
                {
                    string device = match.Groups[1].Value; // BT1100HD
                    // A trimmed reply shorter than two characters makes Substring throw, which the
                    // catch below turns into false.
                    string fullFirmware = response.Trim().Substring(2); // Remove the first 2 character
                    string[] parts = fullFirmware.Split('_'); // Split the string into substrings using '_' as a delimiter
                    string customerCode = match.Groups[2].Value; // 0
                    // Example: a remainder ending in '_P' gives 'P'; with no '_' at all the whole
                    // trimmed remainder becomes the version.
                    string firmwareVersion = parts.Last(); // P - Firmware version

                    if (device == "BT1100HD" && Constance.CUSTOMER_CODE.Contains(customerCode))
                    {
                        Logger.i("Device is match: " + fullFirmware);
                        emDeviceType = DEVICE_TYPE.READWRITE;
                        Constance.currentFirmwareVersion = firmwareVersion;
                        Logger.i("get com port succeed");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                return false;
            }
            

            return false;
        }

        /// <summary>
        /// When ports matching the IDs exist and a port name is already stored, it returns true
        /// with no handshake, even if the stored port is not in the list. Otherwise it tries each
        /// matching port in WMI order and keeps the first that passes; a null or empty list gives
        /// false.
        /// </summary>
        public bool DetectAndHandshake(string PID, string VID)
        {
            var comNames = ScanComNamesByPIDVID(PID, VID);
            if (comNames != null && comNames.Count > 0)
            {
                if (sComPortName != null && sComPortName.Length > 0)
                    //防止重複的handshake
                    return true;

                foreach (string comPortName in comNames)
                {
                    bool isHandShake = TryHandshake(comPortName);
                    if (isHandShake)
                    {
                        sComPortName = comPortName;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 依裝置的PID與VID找出win32_pnpEntity
        /// 將該DEVICE的COM資訊抓出來
        /// </summary>
        /// <param name="PID">裝置的PID</param>
        /// <param name="VID">裝置的VID</param>
        /// <returns></returns>
        private List<string> ScanComNamesByPIDVID(string PID, string VID)
        {
            var comList = new List<string>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity"))
            foreach (ManagementObject queryObj in searcher.Get())
            using (queryObj)
            {
                if (queryObj["Caption"] != null)
                {
                    const string COMID_KEYWORD_IN_COM_PORT_NAME = "(COM";

                    if (queryObj["Caption"].ToString().Contains(COMID_KEYWORD_IN_COM_PORT_NAME))
                    {
                        bool isCustomerDevice = queryObj["DeviceID"].ToString().Contains(VID) && queryObj["DeviceID"].ToString().Contains(PID);
                        if (!isCustomerDevice) continue;

                        int startIdxOfCOM = queryObj["Caption"].ToString().IndexOf('(') + 1;
                        int endIdxOfCOM = queryObj["Caption"].ToString().IndexOf(')');
                        string sBackgroundCOMPortName = queryObj["Caption"].ToString().Substring(startIdxOfCOM, endIdxOfCOM - startIdxOfCOM);
                        comList.Add(sBackgroundCOMPortName);
                        // Set on the first match, before any handshake has been tried on that
                        // port.
                        isDetected = true;
                    }
                }
            }
            return comList;
        }
        /// <summary>
        /// Synchronous erase: opens the shared port, writes the erase command, waits for a reply
        /// line and closes the port. Any reply containing '\r' counts as success without its
        /// content being checked; a closed port or the timeout returns false after logging.
        /// </summary>
        public bool doEraseDeviceData()
        {
            try
            {
                if (sComPortName == null || sComPortName.Length == 0)
                {
                    Logger.e("com port is not detection");
                    throw new System.IO.IOException("com port not avaliable");
                }

                objPort = new SerialPort(sComPortName,
                                        BAUD_RATE, DEFAULT_PARITY,
                                        DATA_TYPE, DEFAULT_STOPBITES);

                objPort.Encoding = Encoding.UTF8;
                objPort.Open();

                if (objPort.IsOpen)
                {
                    iCMD = COMMAND_TYPE.COMMAND_TYPE_ERASE_DATA;
                    objPort.Write(ERASE_DEVICE_DATA_COMMAND);
                    objPort.ReadTimeout = 2000;
                    string str = objPort.ReadExisting();
                    // This polls every 500 ms until the reply holds a '\r'. ReadTimeout does not
                    // bound ReadExisting, so after timeoutTime seconds without one the erase fails.
                    startTiming = DateTime.Now;
                    while (str.Length == 0 || !str.Contains('\r'))
                    {
                        if ((DateTime.Now - startTiming).TotalSeconds >= timeoutTime)
                            throw new System.IO.IOException("device does not answer the erase command");
                        Thread.Sleep(500);
                        str += objPort.ReadExisting();
                    }
                    objPort.Close();

                    return true;
                }
                else
                {
                    Logger.e("device port is not open");
                    throw new System.IO.IOException("device port is not open");
                }
            }
            catch (System.IO.IOException e)
            {
                Logger.e(e.Message);
                if (objPort != null && objPort.IsOpen)
                    objPort.Close();
                return false;
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);
                objPort.Close();
                return false;
            }
        }

        /// <summary>
        /// Expects the whole read reply: a header line up to the first '\r', then one record per
        /// '\r'-terminated line whose first character is its report type digit. Each record becomes
        /// an HTML fragment through the converter registered for its type, fragments are prepended
        /// so later records come first, and each non-empty type is wrapped in its theme and saved.
        /// Any exception, such as a non-digit type or too few fields, raises didErrorReceivedDate
        /// and returns false.
        /// </summary>
        protected bool Convert2HTMLAndSave(string sCSVString)
        {
            try
            {
                // Only these five type numbers have slots; a record of any other type number ends
                // in an exception and fails the whole conversion.
                dictTempHTML = new Dictionary<int, string>()
                {
                    { TestType.batteryTestFor2400.representNumber, "" },
                    { TestType.systemTestFor2400.representNumber, "" },
                    { TestType.inVehicleTestFor2400.representNumber, "" },
                    { TestType.packTestFor2400.representNumber, "" },
                    { TestType.truckTestFor2400.representNumber, "" }
                };

                // Drops the header line. Example: 'H\rA\rB\rC\r' becomes 'A\rB\rC\r', which splits
                // into four pieces ('A','B','C',''), so the loop runs three times; it relies on
                // the trailing '\r'.
                string ReceivedString = sCSVString.Substring(sCSVString.IndexOf('\r') + 1);
                string[] result = ReceivedString.Split('\r');
                for (ushort i = Convert.ToUInt16(result.Length - 1), j = 0; j < i; j++)
                {
                    // Each pass consumes the record at the front of ReceivedString, so the type is
                    // its first character and idx marks that record's end.
                    char c = ReceivedString.First();
                    int reportType = Convert.ToInt32(c.ToString());
                    int idx = Convert.ToUInt16(ReceivedString.IndexOf("\r"));
                    if (reportType == 5)
                    {
                        /*
                        * 先取出第一組650的固定部分字串
                        * x0-650固定部分(x0-1,x1-設定值,x2-檔位數,x3-檔位數,x4-intervar,x5-測試時間,x6-測試時間,x7-type
                        */
                        string[] BAT_received = ReceivedString.Substring(0, idx).Split(',');
                        string BAT_FixdPartStr = "";
                        for (int m = 0; m <= 7; m++)
                            BAT_FixdPartStr = BAT_FixdPartStr + BAT_received[m] + ",";
                        // Field 1 gives the group count, and the loop below runs from 0 through it
                        // inclusive. Example: a value of 2 converts groups at fields 8–17, 18–27
                        // and 28–37, each joined with fixed fields 0–7 into its own fragment.
                        int dataNumber = Convert.ToInt32(BAT_received[1]);

                        /*
                        * 依取出來的檔位數進行資料的轉換
                        */
                        for (int num = 0; num <= dataNumber; num++)
                        {
                            string BAT_NumerPartStr = "";

                            for (int var = 8 + num * 10; var <= 17 + num * 10; var++)
                                BAT_NumerPartStr = BAT_NumerPartStr + BAT_received[var] + ",";

                            string BAT_TempStr = BAT_FixdPartStr + BAT_NumerPartStr;
                            // Drops the trailing comma left after the last field.
                            BAT_TempStr = BAT_TempStr.Substring(0, BAT_TempStr.Length - 1);
                            sHtml = TestType.dicRepresentTypeFor2400[reportType].ConvertRawData(BAT_TempStr); //(return HTML with content)
                            // Prepending puts the newest fragment at the top of that type's page.
                            dictTempHTML[reportType] = sHtml + dictTempHTML[reportType];

                            //此為有測試到最後一筆
                            if (BAT_received[12] == "7")
                                break;
                        }

                        // Advances past this record and its '\r' so the next pass starts at the
                        // following record.
                        ReceivedString = ReceivedString.Substring(idx + 1);
                    }
                    else if (reportType == 4)
                    {
                        /*
                        * 先取出第一組650的固定部分字串
                        * x0-650固定部分(x0-1,x1-設定值,x2-檔位數,x3-檔位數,x4-intervar,x5-測試時間,x6-測試時間,x7-type
                        */
                        string[] Sys_received = ReceivedString.Substring(0, idx).Split(',');
                        // Same layout as the branch above but with nine fixed fields (0–8), so
                        // groups start at field 9. Example: a count of 1 converts fields 9–18 and
                        // 19–28. Field 13 sits in the first group and does not change between
                        // passes, so a "9" there stops after group 0.
                        string Sys_FixdPartStr = "";
                        for (int m = 0; m <= 8; m++)
                            Sys_FixdPartStr = Sys_FixdPartStr + Sys_received[m] + ",";
                        int dataNumber = Convert.ToInt32(Sys_received[1]);

                        /*
                        * 依取出來的檔位數進行資料的轉換
                        */
                        for (int num = 0; num <= dataNumber; num++)
                        {
                            string Sys_NumerPartStr = "";

                            for (int var = 9 + num * 10; var <= 18 + num * 10; var++)
                                Sys_NumerPartStr = Sys_NumerPartStr + Sys_received[var] + ",";

                            string Sys_TempStr = Sys_FixdPartStr + Sys_NumerPartStr;
                            Sys_TempStr = Sys_TempStr.Substring(0, Sys_TempStr.Length - 1);
                            sHtml = TestType.dicRepresentTypeFor2400[reportType].ConvertRawData(Sys_TempStr); //(return HTML with content)
                            dictTempHTML[reportType] = sHtml + dictTempHTML[reportType];

                            //此為有測試到最後一筆
                            if (Sys_received[13] == "9")
                                break;
                        }

                        ReceivedString = ReceivedString.Substring(idx + 1);
                    }
                    else
                    {
                        // Any other type is a single record converted from the whole line as it
                        // stands.
                        sHtml = TestType.dicRepresentTypeFor2400[reportType].ConvertRawData(ReceivedString.Substring(0, idx));
                        dictTempHTML[reportType] = sHtml + dictTempHTML[reportType];

                        ReceivedString = ReceivedString.Substring(idx + 1);
                    }
                }

                // Copies the images first so the saved pages can point at them through the
                // IMAGE_URL placeholder.
                copyHtmlImageIfNeed();
                //儲存為txt檔案
                foreach (var html in dictTempHTML)
                {
                    // Fills the theme's content and image placeholders; types that received no
                    // records are built but not saved.
                    sHtml = TestType.dicRepresentTypeFor2400[html.Key].getThemeHTML().Replace("<{$CONTENT}>", html.Value);
                    sHtml = sHtml.Replace("<{$IMAGE_URL}>", Functions.EscapeToCssUrl(Constance.BATTERYTESTER_SAVE_FOLDER) + Functions.EscapeToCssUrl(Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER));

                    if (html.Value != "")
                        TestType.dicRepresentTypeFor2400[html.Key].saveReportToFile(sHtml);
                }
                return true;
            }
            catch (Exception e)
            {
                didErrorReceivedDate();
                Logger.e(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Copies each file from the Images folder beside the executing assembly into the
        /// application's image folder, skipping names already present, so existing copies are never
        /// overwritten. Each file is loaded as a Bitmap and saved again, so a file in that folder
        /// that is not an image throws. Returns true whenever it does not throw.
        /// </summary>
        public static bool copyHtmlImageIfNeed()
        {
            string imageSrcFolder = string.Format("{0}{1}", new FileInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).DirectoryName, @"\DeviceDataConverter\Resource\Images\");
            DirectoryInfo d = new DirectoryInfo(imageSrcFolder);
            var files = d.GetFiles();
            string application_path = Functions.createApplicationFolder();
            foreach (var filename in files)
            {
                // The target folder is created only when the source folder holds at least one
                // file.
                if (!Directory.Exists(application_path + Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER))
                    Directory.CreateDirectory(application_path + Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER);

                string filpath = string.Format("{0}{1}{2}", application_path, Constance.BATTERYTESTER_IMAGE_SAVE_FOLDER, filename.Name);
                if (!File.Exists(filpath))
                {
                    using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(filename.FullName))
                        image.Save(filpath);
                }
            }

            return true;
        }

        /// <summary>
        /// Only logs; a read in progress still ends through the success or timeout path of
        /// cbPortDataReceived.
        /// </summary>
        private void cbPortErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            Logger.e("data received error");
        }

        /// <summary>
        /// Runs on the serial port's event thread and stays there polling every 100 ms until the
        /// reply is complete or the line has been silent for timeoutTime seconds. Once complete and
        /// the command was a data read, it releases the port and either converts the records or
        /// reports an empty read; on timeout it detaches the handlers, closes the port and raises
        /// didErrorReceivedDate.
        /// </summary>
        private void cbPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int count = 0;
                bool bIsReceive = false;
                // Restarted on every non-empty read below, so the limit measures silence rather
                // than total transfer time.
                startTiming = DateTime.Now;
                // The wait also ends once no text has arrived for timeoutTime seconds; the error
                // branch below then closes the port.
                while (bIsReceive == false && (DateTime.Now - startTiming).TotalSeconds < timeoutTime)
                {
                    isStartTransmission = true;
                    string str = objPort.ReadExisting();
                    if (str.Length > 0)
                        startTiming = DateTime.Now;
                    sReceiveString += str;

                    Console.WriteLine("目前資料為:" + sReceiveString);

                    //判斷是否資料完整
                    if (sReceiveString.Contains('\r'))
                    {
                        // Example: 'xx3\rA\rB\r' gives count 3 from characters 2 onward and splits
                        // into four pieces, so progressCount is 2; once 'C\r' arrives it becomes 3
                        // and the wait ends.
                        int reciveDataNum = sReceiveString.IndexOf('\r') - 2;
                        // A non-numeric count throws into the outer catch, which raises
                        // didErrorReceivedDate.
                        count = Convert.ToInt32(sReceiveString.Substring(2, reciveDataNum));
                        int progressCount = sReceiveString.Split('\r').Length - 2;

                        // Only an exact match ends the wait with the records. Until then the
                        // handler keeps polling every 100 ms on the serial event thread.
                        if (count == progressCount)
                            bIsReceive = true;
                        else
                        {
                            // Example: 2 of 3 records gives 66.67, which Convert.ToInt16 rounds to
                            // 67.
                            Int16 result = Convert.ToInt16((Convert.ToDouble(progressCount) / Convert.ToDouble(count)) * 100);

                            if (didReceivedProgressDate != null)
                            {
                                didReceivedProgressDate(result);
                            }
                        }

                    }


                    Console.WriteLine("等待完整的資料到齊");
                    Thread.Sleep(100);
                }

                // Reaching the else branch means the loop ended on the silence limit without a
                // complete reply.
                if (sReceiveString.Contains('\r') && bIsReceive)
                {
                    Logger.e("資料已到齊");
                    iLineNumber = 0;
                    isStartTransmission = false;

                    switch (iCMD)
                    {
                        case COMMAND_TYPE.COMMAND_TYPE_GET_STATUS:
                            Console.WriteLine(sReceiveString);
                            break;
                        case COMMAND_TYPE.COMMAND_TYPE_GET_DATA:
                            // The port is closed, unhooked and released before the conversion work
                            // starts.
                            objPort.Close();
                            objPort.DataReceived -= new SerialDataReceivedEventHandler(cbPortDataReceived);
                            objPort.ErrorReceived -= new SerialErrorReceivedEventHandler(cbPortErrorReceived);
                            objPort = null;

                            // A header count of zero is reported as an empty read and nothing is
                            // converted.
                            if (count > 0)
                            {
                                if (Convert2HTMLAndSave(sReceiveString) && didEndReceivedDate != null)
                                    didEndReceivedDate(true);
                            }
                            else
                            {
                                if (didEmptyReceivedDate != null)
                                    didEmptyReceivedDate();
                            }
                            break;
                        // Other command types end here with no further action.
                        case COMMAND_TYPE.COMMAND_TYPE_INIT:
                            default:
                            break;
                    }
                }
                else
                {
                    Logger.e("持續" + timeoutTime + "秒都等不到回傳訊息");
                    
                    try
                    {
                        // Handlers are detached before the close; a failure here is logged and
                        // still followed by the error event.
                        objPort.DataReceived -= new SerialDataReceivedEventHandler(cbPortDataReceived);
                        objPort.ErrorReceived -= new SerialErrorReceivedEventHandler(cbPortErrorReceived);
                        if (objPort != null && objPort.IsOpen)
                        {
                            Thread.Sleep(500);
                            objPort.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.e(ex.ToString());
                        GC.Collect();
                    }
                    
                    didErrorReceivedDate();
                }
            }
            catch (Exception ex)
            {
                Logger.e(ex.Message);

                iLineNumber = 0;
                didErrorReceivedDate();
            }
        }

        /// <summary>
        /// 重燒firmware
        /// </summary>
        /// <param name="controlProgressBar">要控制進度條的委派</param>
        /// <param name="startPercent">進度條已經完成之前的百分比</param>
        /// <param name="flashFilePath">燒錄檔的檔案位置</param>
        public void RewriteFlash(BootloaderCommand.didChangeToBootloaderModeProgress controlProgressBar, int startPercent, string flashFilePath)
        {
            // Cleared first because ReadData treats any '@' already in this buffer as a complete
            // reply.
            sReceiveString = "";
            PnPEntityInfo[] PnPEntityInfo;
            // wait for windows to enumerate device
            int tryCount = 0;
            do
            {
                Thread.Sleep(100);
                PnPEntityInfo = EZUSB.WhoUsbDevice(Constance.LANDAREN_STANDARD_VID, Constance.LANDAREN_STANDARD_PID);
                Console.WriteLine("tryCount = " + tryCount);
                if (++tryCount == 100)
                    throw new Exception(Translator.getCurrentValue("resCanNotFindDevice"));
            } while (PnPEntityInfo == null);

            if (PnPEntityInfo != null)
            {
                int startIdxOfCOM = 0, endIdxOfCOM = 0;
                // If several entries match, the last one wins; the name is the text inside the
                // first pair of parentheses.
                foreach (var item in PnPEntityInfo)
                {
                    startIdxOfCOM = item.Name.IndexOf('(') + 1;
                    endIdxOfCOM = item.Name.IndexOf(')');
                    Command.sComPortName = item.Name.Substring(startIdxOfCOM, endIdxOfCOM - startIdxOfCOM);
                }
            }

            try
            {
                objPort = new SerialPort(sComPortName, BAUD_RATE, DEFAULT_PARITY, DATA_TYPE, DEFAULT_STOPBITES);
                objPort.Encoding = Encoding.UTF8;
                objPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                objPort.Open();
                // Starts as the timeout marker so the handshake loop below runs at least once.
                string ReceiveString = Constance.sTimeOut;
                int tryStepCount = 0;
                //do Handshake
                do
                {
                    // Each 'z' waits up to 1 s through ReadData(1), so the handshake gives up
                    // after 10 silent tries, about 10 s.
                    objPort.Write("z");
                    ReceiveString = ReadData(1);
                    Console.WriteLine("handshake失敗 = " + tryStepCount + "次");
                    tryStepCount++;
                } while (ReceiveString == Constance.sTimeOut && tryStepCount < 10);
                if (ReceiveString == Constance.sTimeOut)
                {
                    Logger.e("handshake失敗，handshake失敗" + tryStepCount + "次");
                    throw new Exception(Translator.getCurrentValue("resFWUpdateFail_TryAgain"));
                }
                //記錄從init到開始燒錄的時間差
                var startTime = DateTime.Now;
                //打開燒錄檔案找到燒錄檔長度
                long flashFileLength;
                byte[] flashFileCByteArray;
                Queue<byte> flashFileQCByte;
                using (FileStream fs = new FileStream(flashFilePath, FileMode.Open))
                using (BinaryReader binary = new BinaryReader(fs))
                {
                    flashFileLength = fs.Length;
                    flashFileCByteArray = binary.ReadBytes((int)flashFileLength);
                    flashFileQCByte = new Queue<byte>(flashFileCByteArray);
                }
                //將整個flash file array補滿4096長度的倍數
                flashFileCByteArray = FillArrayToMutipleOf4096(flashFileCByteArray);
                // Length is taken after padding, so the announced size is a multiple of 4096.
                // Example: a 10000-byte file gets 2288 zero bytes to reach 12288 = 0x3000,
                // announced as '0,3000'.
                flashFileLength = flashFileCByteArray.Length;
                //做flash CRC
                byte[] CRCByteArray = FlashCRC(flashFileCByteArray);
                // Reversing puts the last checksum byte first in the hex text, so bytes 12 34 56
                // 78 are sent as '78563412'.
                Array.Reverse(CRCByteArray);
                string CRCHexString = BitConverter.ToString(CRCByteArray).Replace("-", "");
                string hexLengthString = "0," + flashFileLength.ToString("X");
                //要求燒錄
                string writeString = "rf," + hexLengthString + "," + CRCHexString + "@";
                // Request format is 'rf,0,<hex length>,<hex checksum>@'; ReadData strips the '@'
                // from the reply before it is compared with 'rf'.
                objPort.Write(writeString);
                ReceiveString = ReadData(10);
                if (ReceiveString != "rf")
                {
                    Logger.e("要求燒錄失敗，response = " + ReceiveString);
                    throw new Exception(Translator.getCurrentValue("resFWUpdateFail_TryAgain"));
                }
                startPercent = startPercent + 2;
                controlProgressBar(startPercent);
                //還要燒錄剩餘的byte
                int ratio;
                // Parses to 4096, the same size the padding uses, so every Array.Copy below reads
                // a full sector.
                int sectorLength = Convert.ToInt32("1000", 16);
                for (int index = 0; index < flashFileLength; index += sectorLength)
                {
                    //裝置一次最大只接受4096 byte
                    byte[] byteArraySector = new byte[sectorLength];
                    Array.Copy(flashFileCByteArray, index, byteArraySector, 0, sectorLength);
                    objPort.Write(byteArraySector, 0, sectorLength);
                    ReceiveString = ReadData(10);
                    if (ReceiveString != "rs")
                    {
                        Logger.e("燒錄第" + (index / sectorLength) + "包失敗，response = " + ReceiveString);
                        throw new Exception(Translator.getCurrentValue("resFWUpdateFail_TryAgain"));
                    }
                    // Progress uses the offset before this sector is counted. Example:
                    // startPercent 12 and a 12288-byte image report 12, 41 and 70, so this loop
                    // never reports 100 itself.
                    ratio = startPercent + (int)(((float)index / (float)flashFileLength) * (100 - startPercent));
                    controlProgressBar(ratio);
                }
                Logger.i("燒錄flash成功");
                var TimeDiff = (DateTime.Now - startTime).TotalMilliseconds.ToString();
                Console.WriteLine("flash rewrite耗時" + TimeDiff + "ms");
            }
            finally
            {
                // Waits 500 ms before closing, then unhooks DataReceivedHandler.
                if (objPort != null && objPort.IsOpen)
                {
                    Thread.Sleep(500);
                    objPort.Close();
                    objPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                }
            }
        }

        /// <summary>
        /// Appends everything buffered to sReceiveString on the serial event thread, while ReadData
        /// polls the same field from the thread running RewriteFlash.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            sReceiveString += sp.ReadExisting();
        }

        /// <summary>
        /// 不斷檢查FLASH爲的DATA是否收取完成
        /// </summary>
        /// <param name="timeOut">最多等待幾秒</param>
        private string ReadData(int timeOut = 10)
        {
            DateTime tempTime = DateTime.Now;
            //每次開始檢查時,sReceiveString會歸零,所以檢查的是sReceiveString是否已收到結束符號@
            while (sReceiveString.Contains("@") == false
            && (DateTime.Now - tempTime).TotalSeconds < timeOut)
            {
                Thread.Sleep(100);
            }
            //等一下收完所有的SERIAL PORT字串
            Thread.Sleep(10);
            //判斷完成原因:超過timeOut秒就回傳固定的字串,有檢查到就回傳接收到的字串
            if ((DateTime.Now - tempTime).TotalSeconds >= timeOut)
            {
                return Constance.sTimeOut;
            }
            else
            {
                string sRes = sReceiveString.Replace("@", "");
                Logger.i("燒錄過程，收到=" + sReceiveString);
                sReceiveString = "";
                return sRes;
            }
        }
        /// <summary>
        /// Computes a 4-byte XOR checksum: byte k of the result is the XOR of every image byte
        /// whose offset mod 4 equals k. Padding again leaves an already padded array unchanged, and
        /// the added zero bytes do not alter the XOR.
        /// </summary>
        private byte[] FlashCRC(byte[] fullArray)
        {
            fullArray = FillArrayToMutipleOf4096(fullArray);
            byte[] xor4byteArray = new byte[4];
            for (int index = 0; index < fullArray.Length; index += 4)
            {
                // The 4096-multiple length guarantees index + 3 is always within the array.
                byte[] byte4 = { fullArray[index], fullArray[index + 1], fullArray[index + 2], fullArray[index + 3] };
                for (int index2 = 0; index2 < 4; ++index2)
                {
                    xor4byteArray[index2] = (byte)(byte4[index2] ^ xor4byteArray[index2]);
                }
            }
            return xor4byteArray;
        }

        /// <summary>
        /// Appends zero bytes up to the next multiple of 4096 and returns a new array. Example: a
        /// remainder of 1808 adds 2288 bytes. An array already at a multiple, including an empty
        /// one, is returned as the same instance.
        /// </summary>
        private byte[] FillArrayToMutipleOf4096(byte[] readBin_ByteArray)
        {
            if (readBin_ByteArray.Length % 4096 != 0)
            {
                int fillAmount = 4096 - (readBin_ByteArray.Length % 4096);
                List<byte> temp_ByteArray = new List<byte>();
                temp_ByteArray.AddRange(readBin_ByteArray);
                for (int index = 0; index < fillAmount; ++index)
                {
                    temp_ByteArray.Add(0);
                }
                return temp_ByteArray.ToArray();
            }
            else
                return readBin_ByteArray;
        }
    }
}
