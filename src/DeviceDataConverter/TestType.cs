/*
 * Keeps a fixed catalogue of test report kinds and turns device data into HTML table rows that
 * build up in one saved report file per kind. The static constructor builds every kind and the
 * lookup tables. ConvertRawData fills a row template from a comma-separated device record.
 * saveReportToFile, saveTo9999, deleteDataByArray and editDataByArray each read the saved report,
 * rewrite its row block with regexes and write it back through saveTxtFile. Rows carry four-digit
 * numbers that resortReportData and the save methods keep descending from the top, capped by
 * Constance.DATA_LIMIT_NUMBER, and long rewrites report progress through the shared static
 * didProcessImportData event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace BatteryTester_BT1100hd.DeviceDataConverter
{
    /// <summary>
    /// One instance describes one report kind: where its templates live, what the raw device fields
    /// are called, which placeholders its template carries and how many tag ends make up one saved
    /// row. Instances are only created in the static constructor and are reached through the public
    /// static fields and dictionaries. Equals is not overridden, so comparisons such as
    /// this.Equals(warrantyCode) are reference checks against those instances.
    /// </summary>
    public class TestType
    {

        /// <summary>
        /// Display name only; importReportByString finds a kind through the upper-case keys of
        /// dicTypeNameFor2400, not through this field.
        /// </summary>
        public string name;
        /// <summary>
        /// Number of text chunks, each ending in "&gt;", that one saved table row spans after its
        /// &lt;tr id="nnnn"&gt; start. Every row regex in this class is built from it, so it must
        /// equal the real tag count of a row in the saved report; a wrong value makes a match stop
        /// early or run into the next row. The resort patterns split off the first 12 chunks, so it
        /// must be at least 12.
        /// </summary>
        public ushort htmlITAG;
        public int columnNumber;
        /// <summary>
        /// Row template read by getTableHTML, whose &lt;{$COLUMN}&gt; placeholders ConvertRawData
        /// replaces; the path is built under the resource folder fixed when the class is first
        /// initialised.
        /// </summary>
        public string htmlPath = null;
        /// <summary>
        /// Page template read by getThemeHTML; a missing file yields an empty string rather than an
        /// exception.
        /// </summary>
        public string themeHtmlPath = null;
        /// <summary>
        /// File name of the saved report. The writers join it to
        /// Functions.createApplicationFolder(), while getReportHTML joins it to
        /// Constance.BATTERYTESTER_SAVE_FOLDER, so both must name the same folder for a save or
        /// edit to see earlier rows.
        /// </summary>
        public string saveFileName = null;
        /// <summary>
        /// Key of this kind in the dicRepresentType tables. It must be unique within each table it
        /// is added to, because the collection initialisers call Add, which throws on a duplicate
        /// key and makes the whole type initialiser fail.
        /// </summary>
        public int representNumber;
        /// <summary>
        /// Placeholder names that ConvertRawData substitutes, one per entry. Each name selects a
        /// case of its switch, and a name without a case becomes "N/A".
        /// </summary>
        public string[] testResultColumns;
        /// <summary>
        /// Names for the comma-separated fields of one device record, by position: field i of the
        /// record is stored under rawDataColumns[i]. A record must have at least this many fields.
        /// </summary>
        public string[] rawDataColumns;
        /// <summary>
        /// Static and therefore shared by all kinds; importReportByString stores here the path of
        /// the saved report that the last import targeted.
        /// </summary>
        private static string sLocalHtml = null;
        /// <summary>
        /// Each static field holds one configured kind. The suffixed variants differ from the plain
        /// ones in raw field layout and, for the For2400 set, in row size and in some templates;
        /// only the For2400 set can be reached from importReportByString.
        /// </summary>
        public static TestType batteryTest;
        public static TestType batteryTestFor2200;
        public static TestType systemTest;
        public static TestType systemTestFor2200;
        public static TestType StartStopTest;
        public static TestType StartStopTestFor2200;
        public static TestType batteryTestFor2400;
        public static TestType systemTestFor2400;
        public static TestType inVehicleTestFor2400;
        public static TestType packTestFor2400;
        public static TestType truckTestFor2400;
        /// <summary>
        /// Has no raw field names and is in none of the lookup tables; saveReportToFile checks for
        /// it so that its rows are added even when the same row text already exists.
        /// </summary>
        public static TestType warrantyCode;
        /// <summary>
        /// Tables from representNumber to kind, one per device set. A lookup with a code that is
        /// not listed throws KeyNotFoundException through the indexer.
        /// </summary>
        public static Dictionary<int, TestType> dicRepresentType;
        public static Dictionary<int, TestType> dicRepresentTypeFor2200;
        public static Dictionary<int, TestType> dicRepresentTypeFor2400;
        /// <summary>
        /// Tables from upper-case test name to kind, using the default case-sensitive comparer.
        /// </summary>
        public static Dictionary<String, TestType> dicTypeName;
        public static Dictionary<String, TestType> dicTypeNameFor2200;
        public static Dictionary<String, TestType> dicTypeNameFor2400;

        /// <summary>
        /// Runs once, before the first use of any TestType member. It builds every kind first and
        /// the six lookup tables after, because the tables read representNumber from the finished
        /// instances. An exception here, such as a duplicate key, appears as
        /// TypeInitializationException on every later access to the class.
        /// </summary>
        static TestType()
        {
            // Taken from Environment.CurrentDirectory at the moment the class is first touched, so
            // all template paths depend on the working directory at that instant. Paths are joined
            // with backslashes, which assumes Windows separators.
            string sResourceFolder = Environment.CurrentDirectory + "\\DeviceDataConverter\\Resource\\";

            // Plain battery kind with 14 raw fields, date and time arriving as separate fields,
            // and rows of 37 tag chunks.
            batteryTest = new TestType
            {
                name = "Battery Test",
                htmlITAG = 37,
                columnNumber = 15,
                rawDataColumns = new string[] { "test_type", "battery_type", "rating", "tested_volt", "rated_cca", "tested_cca", "test_result", "soh", "soc", "temp_c", "test_code", "jis", "date", "time" },
                testResultColumns = new string[] { "TEST_TYPE", "BATTERY_TYPE", "TESTED_VOLT", "CCA_RATING", "SET_CCA", "TESTED_CCA", "SOH", "SOC", "TEMP_C", "TEMP_F", "TEST_RESULT", "DATE_TIME" },
                htmlPath = sResourceFolder + "BatteryBTReport.html",
                themeHtmlPath = sResourceFolder + "BatteryBTReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_BT_REPORT_FILE_NAME,
                representNumber = 1
            };

            // Same templates, save file and row size as batteryTest; only the raw layout differs,
            // with 20 fields and one combined date_time field.
            batteryTestFor2200 = new TestType
            {
                name = "Battery Test",
                htmlITAG = 37,
                columnNumber = 15,
                rawDataColumns = new string[] { "test_type", "pack_test_number", "pack_test_count", "battery_type", "tested_volt", "rating", "rated_cca", "tested_cca", "test_result", "soh", "soc", "temp_c", "temp_f", "date_time", "test_code", "ro", "vin", "set_rc", "rc_judge", "user_id" },
                testResultColumns = new string[] { "TEST_TYPE", "BATTERY_TYPE", "TESTED_VOLT", "CCA_RATING", "SET_CCA", "TESTED_CCA", "SOH", "SOC", "TEMP_C", "TEMP_F", "TEST_RESULT", "DATE_TIME" },
                htmlPath = sResourceFolder + "BatteryBTReport.html",
                themeHtmlPath = sResourceFolder + "BatteryBTReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_BT_REPORT_FILE_NAME,
                representNumber = 1
            };

            // Plain system kind with 11 raw fields, separate date and time, and rows of 33 tag
            // chunks.
            systemTest = new TestType
            {
                name = "System Test",
                htmlITAG = 33,
                columnNumber = 13,
                rawDataColumns = new string[] { "test_type", "cranking_result", "cranking_volt", "idle_result", "idle_volt", "ripple_result", "ripple_volt", "load_result", "load_volt", "date", "time" },
                testResultColumns = new string[] { "TEST_TYPE", "CRANKING_VOLTAGE_State", "CRANKING_VOLTAGE", "LOAD_OFF_VOLTAGE_State", "LOAD_OFF_VOLTAGE", "RIPPLE_VOLTAGE_State", "RIPPLE_VOLTAGE", "LOAD_ON_VOLTAGE_State", "LOAD_ON_VOLTAGE", "DATE_TIME" },
                htmlPath = sResourceFolder + "SystemReport.html",
                themeHtmlPath = sResourceFolder + "SystemReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME,
                representNumber = 2
            };

            // Same as systemTest except that the raw record carries one combined date_time field,
            // giving 10 fields.
            systemTestFor2200 = new TestType
            {
                name = "System Test",
                htmlITAG = 33,
                columnNumber = 13,
                rawDataColumns = new string[] { "test_type", "cranking_result", "cranking_volt", "idle_result", "idle_volt", "ripple_result", "ripple_volt", "load_result", "load_volt", "date_time" },
                testResultColumns = new string[] { "TEST_TYPE", "CRANKING_VOLTAGE_State", "CRANKING_VOLTAGE", "LOAD_OFF_VOLTAGE_State", "LOAD_OFF_VOLTAGE", "RIPPLE_VOLTAGE_State", "RIPPLE_VOLTAGE", "LOAD_ON_VOLTAGE_State", "LOAD_ON_VOLTAGE", "DATE_TIME" },
                htmlPath = sResourceFolder + "SystemReport.html",
                themeHtmlPath = sResourceFolder + "SystemReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME,
                representNumber = 2
            };

            // Same raw layout and row size as batteryTest, but with its own templates and save
            // file and representNumber 3.
            StartStopTest = new TestType
            {
                name = "Start-Stop Test",
                htmlITAG = 37,
                columnNumber = 15,
                rawDataColumns = new string[] { "test_type", "battery_type", "rating", "tested_volt", "rated_cca", "tested_cca", "test_result", "soh", "soc", "temp_c", "test_code", "jis", "date", "time" },
                testResultColumns = new string[] { "TEST_TYPE", "BATTERY_TYPE", "TESTED_VOLT", "CCA_RATING", "SET_CCA", "TESTED_CCA", "SOH", "SOC", "TEMP_C", "TEMP_F", "TEST_RESULT", "DATE_TIME" },
                htmlPath = sResourceFolder + "BatterySSReport.html",
                themeHtmlPath = sResourceFolder + "BatterySSReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_SS_REPORT_FILE_NAME,
                representNumber = 3
            };

            // Uses representNumber 0 where StartStopTest uses 3, so the keys in
            // dicRepresentTypeFor2200 are 1, 0 and 2 and stay distinct.
            StartStopTestFor2200 = new TestType
            {
                name = "Start-Stop Test",
                htmlITAG = 37,
                columnNumber = 15,
                rawDataColumns = new string[] { "test_type", "pack_test_number", "pack_test_count", "battery_type", "tested_volt", "rating", "rated_cca", "tested_cca", "test_result", "soh", "soc", "temp_c", "temp_f", "date_time", "test_code", "ro", "vin", "set_rc", "rc_judge", "user_id" },
                testResultColumns = new string[] { "TEST_TYPE", "BATTERY_TYPE", "TESTED_VOLT", "CCA_RATING", "SET_CCA", "TESTED_CCA", "SOH", "SOC", "TEMP_C", "TEMP_F", "TEST_RESULT", "DATE_TIME" },
                htmlPath = sResourceFolder + "BatterySSReport.html",
                themeHtmlPath = sResourceFolder + "BatterySSReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_SS_REPORT_FILE_NAME,
                representNumber = 0
            };

            // Battery kind for the 2400 set, with 16 raw fields including vin and rows of 45 tag
            // chunks; it shares its templates and save file with batteryTest.
            batteryTestFor2400 = new TestType
            {
                name = "Battery Test",
                htmlITAG = 45,
                columnNumber = 19,
                rawDataColumns = new string[] { "test_type", "battery_type", "voltage", "system_voltage_channel", "cca_rating", "set_cca", "test_cca", "ir", "test_result", "battery_in_vehicle", "battery_charged", "soh", "soc", "temp", "date_time", "vin" },
                testResultColumns = new string[] { "TEST_TYPE", "BATTERY_TYPE", "TESTED_VOLT", "SYSTEM_VOLTAGE_CHANNEL", "CCA_RATING", "SET_CCA", "TESTED_CCA", "IR", "BATTERY_IN_VEHICLE", "BATTERY_CHARGED", "SOH", "SOC", "TEMP", "VIN", "TEST_RESULT", "DATE_TIME" },
                htmlPath = sResourceFolder + "BatteryBTReport.html",
                themeHtmlPath = sResourceFolder + "BatteryBTReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_BT_REPORT_FILE_NAME,
                representNumber = 1
            };

            // System kind for the 2400 set, with 14 raw fields adding voltage channel, cranking
            // time and the disel_check flag, and rows of 41 tag chunks.
            systemTestFor2400 = new TestType
            {
                name = "System Test",
                htmlITAG = 41,
                columnNumber = 17,
                rawDataColumns = new string[] { "test_type", "system_voltage_channel", "cranking_result", "cranking_volt", "cranking_time", "idle_result", "idle_volt", "ripple_result", "ripple_volt", "load_result", "load_volt", "disel_check", "date_time", "vin" },
                testResultColumns = new string[] { "TEST_TYPE", "VIN", "SYSTEM_VOLTAGE_CHANNEL", "CRANKING_VOLTAGE_State", "CRANKING_VOLTAGE", "CRANKING_TIME", "LOAD_OFF_VOLTAGE_State", "LOAD_OFF_VOLTAGE", "RIPPLE_VOLTAGE_State", "RIPPLE_VOLTAGE", "LOAD_ON_VOLTAGE_State", "LOAD_ON_VOLTAGE", "DISEL_CHECK", "DATE_TIME" },
                htmlPath = sResourceFolder + "SystemReport.html",
                themeHtmlPath = sResourceFolder + "SystemReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_SYSTEM_REPORT_FILE_NAME,
                representNumber = 2
            };

            // Carries battery fields and system fields in one 27-field record, with a separate
            // timestamp for each part. This is why its columns hold BATTERY_DATE_TIME and
            // SYSTEM_DATE_TIME instead of DATE_TIME, and each row spans 67 tag chunks.
            inVehicleTestFor2400 = new TestType
            {
                name = "In Vehicle Test",
                htmlITAG = 67,
                columnNumber = 30,
                rawDataColumns = new string[] { "test_type", "battery_type", "voltage", "system_voltage_channel", "cca_rating", "set_cca", "test_cca", "ir", "test_result", "battery_in_vehicle", "battery_charged", "soh", "soc", "temp", "battery_date_time", "cranking_result", "cranking_volt", "cranking_time", "idle_result", "idle_volt", "ripple_result", "ripple_volt", "load_result", "load_volt", "disel_check", "system_date_time", "vin" },
                testResultColumns = new string[] { "TEST_TYPE", "BATTERY_TYPE", "TESTED_VOLT", "SYSTEM_VOLTAGE_CHANNEL", "CCA_RATING", "SET_CCA", "TESTED_CCA", "IR", "BATTERY_IN_VEHICLE", "BATTERY_CHARGED", "SOH", "SOC", "TEMP", "BATTERY_DATE_TIME", "CRANKING_VOLTAGE_State", "CRANKING_VOLTAGE", "CRANKING_TIME", "LOAD_OFF_VOLTAGE_State", "LOAD_OFF_VOLTAGE", "RIPPLE_VOLTAGE_State", "RIPPLE_VOLTAGE", "LOAD_ON_VOLTAGE_State", "LOAD_ON_VOLTAGE", "DISEL_CHECK", "VIN", "TEST_RESULT", "SYSTEM_DATE_TIME" },
                htmlPath = sResourceFolder + "BatteryInVehicleTestReport.html",
                themeHtmlPath = sResourceFolder + "BatteryInVehicleTestReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_IN_VEHICLE_TEST_REPORT_FILE_NAME,
                representNumber = 3
            };

            // Per-pack readings come from pack_* keys. In ConvertRawData, pack_number_of_test_data
            // also decides the voltage channel when test_type is 4.
            packTestFor2400 = new TestType
            {
                name = "Pack Test",
                htmlITAG = 51,
                columnNumber = 22,
                rawDataColumns = new string[] { "test_type", "pack_info", "system_voltage_channel", "battery_type", "cca_rating", "set_cca", "battery_in_vehicle", "vin", "cable_resistance", "pack_number_of_test_data", "pack_battery_voltage", "pack_test_cca", "pack_ir", "pack_test_result", "pack_battery_charged", "pack_soh", "pack_soc", "pack_temp", "date_time" },
                testResultColumns = new string[] { "TEST_TYPE", "PACK_INFO", "SYSTEM_VOLTAGE_CHANNEL", "BATTERY_TYPE", "CCA_RATING", "SET_CCA", "BATTERY_IN_VEHICLE", "VIN", "CABLE_RESISTANCE", "PACK_TEST_DATA", "PACK_TESTED_VOLT", "PACK_TEST_CCA", "PACK_IR", "PACK_TEST_RESULT", "PACK_DATA_BATTERY_CHARGED", "PACK_SOH", "PACK_SOC", "PACK_TEMP", "DATE_TIME" },
                htmlPath = sResourceFolder + "BatteryPTReport.html",
                themeHtmlPath = sResourceFolder + "BatteryPTReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_PACK_TEST_REPORT_FILE_NAME,
                representNumber = 4
            };

            // Its TRUCK_* result columns are routed by goto case to the plain battery cases, which
            // read the unprefixed raw keys voltage, test_cca, ir and so on that this layout
            // supplies.
            truckTestFor2400 = new TestType
            {
                name = "Truck/Group31 Test",
                htmlITAG = 45,
                columnNumber = 19,
                rawDataColumns = new string[] { "test_type", "group_info", "system_voltage_channel", "battery_type", "cca_rating", "set_cca", "battery_in_vehicle", "vin", "number_of_test_data", "voltage", "test_cca", "ir", "test_result", "battery_charged", "soh", "soc", "temp", "date_time" },
                testResultColumns = new string[] { "TEST_TYPE", "GROUP_INFO", "SYSTEM_VOLTAGE_CHANNEL", "BATTERY_TYPE", "CCA_RATING", "SET_CCA", "VIN", "TRUCK_TESTED_VOLT", "TRUCK_TESTED_CCA", "TRUCK_IR", "TRUCK_TEST_RESULT", "TRUCK_BATTERY_CHARGED", "TRUCK_SOH", "TRUCK_SOC", "TRUCK_TEMP", "DATE_TIME" },
                htmlPath = sResourceFolder + "BatteryTTReport.html",
                themeHtmlPath = sResourceFolder + "BatteryTTReportTheme.html",
                saveFileName = Constance.BATTERYTESTER_TRUCK_TEST_REPORT_FILE_NAME,
                representNumber = 5
            };

            // With no raw field names, ConvertRawData builds an empty field table for this kind.
            // Its save file name is a literal rather than a Constance value.
            warrantyCode = new TestType
            {
                name = "Warranty Code",
                htmlITAG = 25,
                columnNumber = 9,
                rawDataColumns = new string[0],
                testResultColumns = new string[] { "VOLTAGE", "SET_CCA", "TEST_CCA", "RATING", "RESULT", "TEMP_C", "DATE" },
                htmlPath = sResourceFolder + "WarrantyCodeReport.html",
                themeHtmlPath = sResourceFolder + "WarrantyCodeReportTheme.html",
                saveFileName = "WarrantyCodeReport.html",
                representNumber = 6
            };

            // Plain kinds keyed 1, 2 and 3 by their representNumber.
            dicRepresentType = new Dictionary<int, TestType>
            {
                { batteryTest.representNumber, batteryTest },
                { systemTest.representNumber, systemTest },
                { StartStopTest.representNumber, StartStopTest }
            };
            // The 2200 kinds are keyed 1, 0 and 2, because StartStopTestFor2200 uses 0.
            dicRepresentTypeFor2200 = new Dictionary<int, TestType>
            {
                { batteryTestFor2200.representNumber, batteryTestFor2200 },
                { StartStopTestFor2200.representNumber, StartStopTestFor2200 },
                { systemTestFor2200.representNumber, systemTestFor2200 }
            };
            // The five For2400 kinds keyed 1 to 5; the 6 of warrantyCode is not added to any
            // table.
            dicRepresentTypeFor2400 = new Dictionary<int, TestType>
            {
                { batteryTestFor2400.representNumber, batteryTestFor2400 },
                { systemTestFor2400.representNumber, systemTestFor2400 },
                { inVehicleTestFor2400.representNumber, inVehicleTestFor2400 },
                { packTestFor2400.representNumber, packTestFor2400 },
                { truckTestFor2400.representNumber, truckTestFor2400 }
            };
            // Keys are upper-case strings written here, independent of each kind's name field,
            // whose casing differs.
            dicTypeName = new Dictionary<String, TestType>
            {
                { "BATTERY TEST", batteryTest },
                { "SYSTEM TEST", systemTest },
                { "START STOP TEST", StartStopTest }
            };
            dicTypeNameFor2200 = new Dictionary<String, TestType>
            {
                { "BATTERY TEST", batteryTestFor2200 },
                { "START STOP TEST", StartStopTestFor2200 },
                { "SYSTEM TEST", systemTestFor2200 }
            };
            // importReportByString looks these keys up by the type attribute of the <landaren
            // type="..."/> marker, using the default case-sensitive comparer. So "Battery Test"
            // does not find "BATTERY TEST". Only this 2400 set is consulted on import.
            dicTypeNameFor2400 = new Dictionary<String, TestType>
            {
                { "BATTERY TEST", batteryTestFor2400 },
                { "SYSTEM TEST", systemTestFor2400 },
                { "IN VEHICLE TEST", inVehicleTestFor2400 },
                { "PACK TEST", packTestFor2400 },
                { "TRUCK/GROUP31 TEST", truckTestFor2400 }
            };
        }

        /// <summary>
        /// Returns the row template with its line breaks removed, or an empty string when the file
        /// is missing.
        /// </summary>
        public String getTableHTML()
        {
            return ReadHtmlFile(htmlPath);
        }
        public String getThemeHTML()
        {
            return ReadHtmlFile(themeHtmlPath);
        }

        /// <summary>
        /// Reads the saved report as a single line. Every read-modify-write method here starts from
        /// this text, and the single-line form is what lets their .* patterns span the whole row
        /// block.
        /// </summary>
        public String getReportHTML()
        {
            string sAppFolder = Constance.BATTERYTESTER_SAVE_FOLDER;
            return ReadHtmlFile(sAppFolder + saveFileName);
        }


        /// <summary>
        /// Joins all lines with no separator, so the result contains no line breaks. The row-block
        /// pattern &lt;tr id="...."&gt;.*&lt;/tr&gt; uses "." without Singleline, and "." stops at
        /// a newline; on the joined text it reaches from the first row start to the last
        /// &lt;/tr&gt;, so one Regex.Replace swaps the whole block. A missing file gives "", which
        /// callers treat as a report without rows.
        /// </summary>
        private string ReadHtmlFile(string path)
        {

            if (System.IO.File.Exists(path))
            {

                string sExists = "";
                foreach (string readLine in System.IO.File.ReadLines(path))
                {
                    sExists += readLine;
                }
                return sExists;
            }
            else
            {
                return "";
            }


        }


        /// <summary>
        /// Removes the rows whose four-digit id is in arrIndex, renumbers the rest and rewrites the
        /// file. When no numbered cell remains it deletes the file instead, and either way it
        /// returns the resulting HTML. Ids are compared as exact strings, so callers pass them
        /// zero-padded, e.g. "0007". Example: rows 0003, 0002, 0001 with {"0002"} keep two rows,
        /// which resortReportData renumbers 0002 and 0001.
        /// </summary>
        public String deleteDataByArray(string[] arrIndex)
        {

            string existPath = Functions.createApplicationFolder() + saveFileName;

            // A missing file is only logged. getReportHTML then returns "", nothing matches, and
            // the no-rows branch calls File.Delete, which does not throw for a file that does not
            // exist.
            if (!System.IO.File.Exists(existPath))
            {
                Logger.i("file not exists in folder , path = " + existPath);
            }

            string sExistsHtml = getReportHTML();
            UInt16 iTagEndCount = htmlITAG;
            StringBuilder sBuilder = new StringBuilder("");


            #region split exists html by field

            // One row is its start tag plus exactly htmlITAG chunks ending in ">", and group 1 is
            // the row id. Matches run left to right, so the kept rows stay in file order.
            string strPattern = "<tr id=\"(\\d{4})\">([^>]+>){" + iTagEndCount + "}";
            Regex regex = new Regex(strPattern, RegexOptions.IgnoreCase);
            foreach (Match m in regex.Matches(sExistsHtml))
            {
                if (!arrIndex.Contains(m.Groups[1].Value))
                {
                    sBuilder.Append(m.Groups[0].Value);
                }
            }

            #endregion

            // The same block pattern appears in resortReportData and in the save methods;
            // ReadHtmlFile explains why it covers every row at once.
            string strExistsHtml = "(<tr id=\".{4}\">" +
                                    ".*" +
                                    "</tr>)";
            GC.Collect();

            // In a replacement string, "$" starts a group reference, so literal dollar signs in
            // the kept rows are doubled to "$$" to come out unchanged.
            sExistsHtml = Regex.Replace(sExistsHtml, strExistsHtml, sBuilder.ToString().Replace("$", "$$"));

            // Counts cells that hold exactly four digits, which are the row-number cells; zero
            // means the deletion left the report empty.
            string sMatchPattern = "<td>(\\d){4}</td>";
            Regex sRegex = new Regex(sMatchPattern, RegexOptions.IgnoreCase);
            MatchCollection sCollection = sRegex.Matches(sExistsHtml);
            if (sCollection.Count == 0)
            {
                System.IO.File.Delete(existPath);
            }
            else
            {
                // Renumbering also checks DATA_LIMIT_NUMBER and can throw after showing a dialog,
                // in which case the file is not written.
                sExistsHtml = resortReportData(sExistsHtml, iTagEndCount);
                saveTxtFile(existPath, sExistsHtml);
            }
            return sExistsHtml;
        }

        /// <summary>
        /// Renumbers every row of sExistsHtml so that ids run in file order from the row count down
        /// to 0001, and returns the full text with the row block replaced. Example: three rows
        /// become 0003, 0002, 0001. More rows than Constance.DATA_LIMIT_NUMBER show
        /// showDataCountOver's dialog and throw an Exception with an empty message. iTagEndCount
        /// must be at least 12, because the pattern splits a row into 12 chunks plus the rest.
        /// </summary>
        public String resortReportData(String sExistsHtml, int iTagEndCount)
        {

            string strResortPattern = "(<tr id=\"\\d{4}\">" +
                                      "([^>]+>){12})" +
                                      "([^>]+>){" + (iTagEndCount - 12) + "}";

            Regex rResortRegex = new Regex(strResortPattern, RegexOptions.IgnoreCase);
            // Finds the three places where a row carries its number: the tr id (group 2, dropped),
            // the id attribute of the first input (group 4), and the four digits three tags after
            // the value attribute of the next input (group 8). Groups 1, 3, 5, 6 and 7 keep the
            // text in between. Every row must fit this layout, or rIdCollection[0] below throws
            // ArgumentOutOfRangeException.
            string strIdReplacePattern = "(<tr id=\")(\\d){4}(\">[^>]+>[\\s]*<input [^\\s]+ [^\\s]+ id=\")(\\d{4})(\"[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[\\s]*)(<input [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ value=\"[^\"]*)(\"[^>]+>[^>]+>[^>]+>)(\\d{4})";
            // Counted once before the loop and decremented after each row, so it also serves as
            // the next id to hand out.
            int iExistRowCount = rResortRegex.Matches(sExistsHtml).Count;
            if (iExistRowCount > Constance.DATA_LIMIT_NUMBER)
            {
                showDataCountOver();
                throw new Exception("");
            }
            StringBuilder rResortBuilder = new StringBuilder("");
            int iProcessCountAmount = 0;
            double dAcount = rResortRegex.Matches(sExistsHtml).Count;
            foreach (Match m in rResortRegex.Matches(sExistsHtml))
            {
                int iMark = iExistRowCount;
                string strResortTrContext = m.Groups[0].Value;
                // {0:0000} pads to four digits, e.g. 7 gives 0007. Ids must stay within four
                // digits for the \d{4} patterns to find them again.
                string strNumberStr = String.Format("{0:0000}", iMark);


                //resort id
                Regex rIdRegex = new Regex(strIdReplacePattern, RegexOptions.IgnoreCase);

                MatchCollection rIdCollection = rIdRegex.Matches(strResortTrContext);
                // The new number is written as a placeholder first, because digits placed straight
                // after $1 or $3 would be read as part of the group number. A plain string Replace
                // then swaps the placeholder for the digits.
                string strRowWillResert = Regex.Replace(rIdCollection[0].ToString(), strIdReplacePattern, "$1<{@NUMBER}>$3<{@NUMBER}>$5$6$7<{@NUMBER}>");
                strRowWillResert = strRowWillResert.Replace("<{@NUMBER}>", strNumberStr);
                // Only the matched front of the row is swapped; the rest of the row after the
                // number cell stays as it was.
                strResortTrContext = strResortTrContext.Replace(rIdCollection[0].ToString(), strRowWillResert);

                //insert row
                rResortBuilder.Append(strResortTrContext);

                iExistRowCount--;
                if (didProcessImportData != null)
                {
                    // dAcount is a double, so the division is not integer division: with 3 rows
                    // the event receives 33, 66 and 100.
                    int iProcess = (int)((++iProcessCountAmount) / dAcount * 100);
                    didProcessImportData(iProcess);
                }

            }
            GC.Collect();

            string strAppendResorted = rResortBuilder.ToString();
            string exExistsPattern = "(<tr id=\".{4}\">" +
                                    ".*" +
                                    "</tr>)";
            // Puts the renumbered rows in place of the old block; the "$" doubling is there for
            // the same reason as in deleteDataByArray.
            sExistsHtml = Regex.Replace(sExistsHtml, exExistsPattern, strAppendResorted.Replace("$", "$$"));

            return sExistsHtml;
        }


        /// <summary>
        /// Returns only the rows, joined in reverse file order, with all text around them dropped;
        /// rows A, B, C come back as CBA. The save methods then insert each added row at the front
        /// of their builder, which restores the original order.
        /// </summary>
        public static string inverseDataSort(String sHtml, int iTagEndCount)
        {
            string strResortPattern = "(<tr id=\"\\d{4}\">" +
                                       "([^>]+>){12})" +
                                       "([^>]+>){" + (iTagEndCount - 12) + "}";
            Regex rResortRegex = new Regex(strResortPattern, RegexOptions.IgnoreCase);
            StringBuilder rResortBuilder = new StringBuilder("");

            List<string> rowList = new List<String>();
            foreach (Match m in rResortRegex.Matches(sHtml))
            {
                rowList.Add(m.Groups[0].Value);
            }
            for (int i = rowList.Count() - 1; i >= 0; i--)
            {
                rResortBuilder.Append(rowList[i]);
            }
            rowList.Clear();

            return rResortBuilder.ToString();
        }

        /// <summary>
        /// Merges the rows of a complete report text into this kind's saved report. With no saved
        /// file, or a saved file without four-digit cells, the incoming text itself is renumbered
        /// and becomes the file. Otherwise each incoming row not yet present gets the next id after
        /// the current top id and goes above the existing rows, so ids keep descending from the
        /// top. Going past DATA_LIMIT_NUMBER shows a dialog and throws before anything is written.
        /// </summary>
        public void saveReportToFile(string sHtml)
        {

            string sSaveFile = null;
            string sBackupFile = null;
            sSaveFile = Functions.createApplicationFolder() + saveFileName;
            sBackupFile = Constance.BATTERY_COPY_PATH + saveFileName;

            UInt16 iTagEndCount = htmlITAG;

            if (System.IO.File.Exists(sSaveFile))
            {
                string sExistsHtml = getReportHTML();
                string sMatchPattern = "<td>(\\d){4}</td>";
                Regex sRegex = new Regex(sMatchPattern, RegexOptions.IgnoreCase);
                MatchCollection sCollection = sRegex.Matches(sExistsHtml);
                if (sCollection.Count == 0)
                {
                    // The saved file has no numbered rows, so the incoming report, page text
                    // included, replaces it completely.
                    sHtml = resortReportData(sHtml, iTagEndCount);
                    saveTxtFile(sSaveFile, sHtml);
                }
                else
                {
                    // From here sHtml holds only the incoming rows, last first. Example: incoming
                    // A, B, C over a top id of 0005 are processed as C, B, A, get 0006, 0007 and
                    // 0008, and are each inserted at the front, ending as A 0008, B 0007, C 0006.
                    sHtml = inverseDataSort(sHtml, iTagEndCount);


                    /* other decided resort the index bydate ,then reversal index saving.*/
                    string sReportPattern = "(<tr id=\"\\d{4}\">" +
                                             "([^>]+>){12})" +
                                             "([^>]+>){" + (iTagEndCount - 12) + "}";
                    Regex rSaveRegex = new Regex(sReportPattern, RegexOptions.IgnoreCase);
                    String sIdReplacePattern = "(<tr id=\")(\\d){4}(\">[^>]+>[\\s]*<input [^\\s]+ [^\\s]+ id=\")(\\d{4})(\"[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[\\s]*)(<input [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ value=\"[^\"]*)(\"[^>]+>[^>]+>[^>]+>)(\\d{4})";
                    // The first four-digit cell of the saved file, which is the highest id because
                    // rows are kept in descending order; 0 when there is none.
                    int iFinalIdNum = getInsertLastId();
                    int iCreateIdmark = iFinalIdNum;
                    // Counts every four-digit cell of the saved file; the limit check treats this
                    // as the number of stored rows.
                    int iLastAllIdCount = getAllIndexFromExistHtml(sExistsHtml);
                    StringBuilder rSaveBuilder = new StringBuilder("");
                    int iProcessCountAmount = 0;
                    double dAcount = rSaveRegex.Matches(sHtml).Count;
                    foreach (Match m in rSaveRegex.Matches(sHtml))
                    {
                        // Removing the row start and its first 12 chunks, where the numbers sit,
                        // leaves the tail with the row's data. If that tail already occurs
                        // anywhere in the saved report, the row counts as a duplicate and is
                        // skipped. Rows of warrantyCode bypass this test and are added even when
                        // duplicated.
                        String singleRowContext = m.Groups[0].Value.Replace(m.Groups[1].Value, "");
                        if (!sExistsHtml.Contains(singleRowContext) || this.Equals(warrantyCode))
                        {

                            // Checked for each added row, so the exception can come partway
                            // through the loop; the rows built so far are lost because the file is
                            // only written after the loop.
                            if (iLastAllIdCount + 1 > Constance.DATA_LIMIT_NUMBER)
                            {
                                showDataCountOver();
                                throw new Exception("");
                            }
                            // Ids wrap around: the id after DATA_LIMIT_NUMBER is 1.
                            iCreateIdmark++;
                            if (iCreateIdmark > Constance.DATA_LIMIT_NUMBER)
                            {
                                iCreateIdmark = 1;
                            }
                            iLastAllIdCount++;

                            string strResortTrContext = m.Groups[0].Value;

                            string strNumberStr = iCreateIdmark.ToString();
                            // Gives the same four-digit form as {0:0000} in resortReportData, e.g.
                            // 12 becomes 0012.
                            strNumberStr = strNumberStr.PadLeft(4, '0');
                            Regex rIdRegex = new Regex(sIdReplacePattern, RegexOptions.IgnoreCase);

                            MatchCollection rIdCollection = rIdRegex.Matches(strResortTrContext);
                            // Uses the same placeholder replacement as resortReportData to write
                            // the new id into the three number positions.
                            string strRowWillResert = Regex.Replace(rIdCollection[0].ToString(), sIdReplacePattern, "$1<{@NUMBER}>$3<{@NUMBER}>$5$6$7<{@NUMBER}>");
                            strRowWillResert = strRowWillResert.Replace("<{@NUMBER}>", strNumberStr);
                            strResortTrContext = strResortTrContext.Replace(rIdCollection[0].ToString(), strRowWillResert);

                            rSaveBuilder.Insert(0, strResortTrContext);

                            iFinalIdNum = iCreateIdmark;
                        }
                        // Progress counts every incoming row, whether it was added or skipped.
                        if (didProcessImportData != null)
                        {
                            int iProcess = (int)((++iProcessCountAmount) / dAcount * 100);
                            didProcessImportData(iProcess);
                        }

                    }

                    string strExistsPattern = "(<tr id=\".{4}\">" +
                                                     ".*" +
                                                     "</tr>)";
                    // $1 is the existing row block, so the new rows are written in front of it.
                    // When no row was added, the block is replaced by itself and the file is
                    // rewritten unchanged.
                    sExistsHtml = Regex.Replace(sExistsHtml, strExistsPattern, rSaveBuilder.ToString().Replace("$", "$$") + "$1");  // the one of better solution
                    saveTxtFile(sSaveFile, sExistsHtml);

                }
            }
            else
            {
                // With no saved file yet, the incoming report is renumbered and saved as the first
                // version of the file.
                sHtml = resortReportData(sHtml, iTagEndCount);
                saveTxtFile(sSaveFile, sHtml);
            }


        }

        /// <summary>
        /// Counts every &lt;td&gt; that holds exactly four digits and nothing else; the save
        /// methods use the result as the number of stored rows.
        /// </summary>
        public int getAllIndexFromExistHtml(string sExistHtml)
        {
            string sPattern = "<td>(\\d{4})</td>";
            Regex sRegex = new Regex(sPattern, RegexOptions.IgnoreCase);
            int iCount = 0;
            foreach (Match m in sRegex.Matches(sExistHtml))
            {
                iCount++;
            }
            return iCount;
        }

        /// <summary>
        /// Shows a localised error dialog only for the five For2400 kinds; for any other kind it
        /// shows nothing, and the callers still throw afterwards. MessageBox.Show is modal, so the
        /// caller's throw comes only after the user closes the dialog.
        /// </summary>
        public void showDataCountOver()
        {

            if (this.Equals(batteryTestFor2400)) { MessageBox.Show(Translator.getCurrentValue("resBatteryTestDataFull"), Translator.getCurrentValue("resErrorDialogTitle"), MessageBoxButton.OK, MessageBoxImage.Hand); }
            else if (this.Equals(systemTestFor2400)) { MessageBox.Show(Translator.getCurrentValue("resSystemTestDataFull"), Translator.getCurrentValue("resErrorDialogTitle"), MessageBoxButton.OK, MessageBoxImage.Hand); }
            else if (this.Equals(inVehicleTestFor2400)) { MessageBox.Show(Translator.getCurrentValue("resInVehicleTestDataFull"), Translator.getCurrentValue("resErrorDialogTitle"), MessageBoxButton.OK, MessageBoxImage.Hand); }
            else if (this.Equals(packTestFor2400)) { MessageBox.Show(Translator.getCurrentValue("resPackTestDataFull"), Translator.getCurrentValue("resErrorDialogTitle"), MessageBoxButton.OK, MessageBoxImage.Hand); }
            else if (this.Equals(truckTestFor2400)) { MessageBox.Show(Translator.getCurrentValue("resTruckTestDataFull"), Translator.getCurrentValue("resErrorDialogTitle"), MessageBoxButton.OK, MessageBoxImage.Hand); }
        }

        /// <summary>
        /// Returns the first four-digit cell of the saved report, or 0 when the file is missing or
        /// has no such cell. Convert.ToUInt16 cannot overflow here, because four digits are at most
        /// 9999.
        /// </summary>
        public UInt16 getInsertLastId()
        {

            UInt16 iLastId = 0;

            string sExistHtml = getReportHTML();
            string sPattern = "<td>(\\d{4})</td>";

            Regex sRegex = new Regex(sPattern, RegexOptions.IgnoreCase);
            foreach (Match m in sRegex.Matches(sExistHtml))
            {
                if (sRegex.GetGroupNames().Count() != 2)
                {
                    Console.WriteLine("BatteryTester.DataConverter | BatteryResourceManagement | data count is not equal 2");
                }
                // Groups["1"] looks the group up by name; an unnamed group can be addressed by its
                // number given as a string, so this is the first capture group.
                iLastId = Convert.ToUInt16(m.Groups["1"].Value);
                // Stops at the first match, which is the top row.
                break;
            }
            return iLastId;
        }

        /// <summary>
        /// Sets one row's value attribute to sValue and rewrites the file. It returns false when
        /// the file is missing, when the id does not match exactly one row, or on any exception,
        /// which is logged. sIndex goes into the patterns as it is, so it must be the row's
        /// four-digit id.
        /// </summary>
        public bool editDataByArray(string sIndex, string sValue)
        {
            try
            {
                string existPath = Functions.createApplicationFolder() + saveFileName;
                if (!System.IO.File.Exists(existPath))
                {
                    Logger.i("file not exists in folder , path = " + existPath);
                    throw new Exception("file not exists");
                }

                string sExistsHtml = getReportHTML();
                string strTrTagPattern = "<tr id=\"" + sIndex + "\">" +
                                        "([^>]+>){" + htmlITAG + "}";
                Regex insertValueRegex = new Regex(strTrTagPattern, RegexOptions.IgnoreCase);
                MatchCollection matches = insertValueRegex.Matches(sExistsHtml);
                // Zero matches mean no row with that id; two or more also return false and leave
                // the file untouched.
                if (matches.Count != 1)
                {
                    Logger.e("get html tag error");
                    return false;
                }

                Match m = matches[0];
                string oldRow = m.ToString();
                // Skips the row start and eight chunks, after which <input.*value=" is greedy on a
                // single-line row. The attribute that gets edited is therefore the last
                // value="..." on the row that is still followed by a closing quote and ">", not
                // necessarily the first input's.
                string sMatchPattern = "(<tr id=\"" + sIndex + "\">[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[\\s]*)(<input.*value=\")([^\"]*)(\"[^>]*>)";
                Regex sRegex = new Regex(sMatchPattern, RegexOptions.IgnoreCase);
                // A placeholder is written instead of sValue, so that "$" characters in sValue are
                // not read as group references by Regex.Replace.
                string sReplacePattern = Regex.Replace(m.ToString(), sMatchPattern, "$1$2@DHCPREPLACE$4");

                sReplacePattern = sReplacePattern.Replace("@DHCPREPLACE", sValue);
                // String Replace swaps every occurrence of the old row's text in the report.
                sExistsHtml = sExistsHtml.Replace(oldRow, sReplacePattern);

                saveTxtFile(existPath, sExistsHtml);
                return true;
            }
            catch (Exception)
            {
                Logger.e("insert mark error");
                return false;
            }
        }

        /// <summary>
        /// Progress callback that receives a percentage from 0 to 100.
        /// </summary>
        public delegate void didProcessImport(int iPercent);
        /// <summary>
        /// Static, so one set of handlers receives progress from the resort and save loops of every
        /// kind. Handlers run synchronously inside those loops on the calling thread.
        /// </summary>
        public static event didProcessImport didProcessImportData;

        /// <summary>
        /// Imports an HTML report file into the saved report of the matching For2400 kind and
        /// returns a status string. It gives "SUCCEED" on success and "FORMAT_NO_SUPPORT" for a
        /// missing file, a missing, repeated or unknown type marker, or denied read permission. IO
        /// errors and any other exception give "KNOW_ERROR", including the limit exception from
        /// saveReportToFile after its dialog.
        /// </summary>
        public static String importReportByString(string sFilePath)
        {
            try
            {
                if (!System.IO.File.Exists(sFilePath))
                {
                    Logger.i("file not exists in folder , path = " + sFilePath);
                    return "FORMAT_NO_SUPPORT";
                }

                // FileIOPermission.Demand is a code access security check; it throws
                // SecurityException when read access to this path is not granted, and the handler
                // below catches it.
                FileIOPermission f = new FileIOPermission(FileIOPermissionAccess.Read, sFilePath);
                f.Demand();

                string sScanReportHtml = System.IO.File.ReadAllText(sFilePath);

                // The type marker must occur exactly once. The attribute is captured greedily, and
                // because "." stops at a newline the capture stays on the marker's own line.
                String sMatchPatternReportHtml = "<landaren type=\"(.*)\"/>";
                Regex scanTypeRegex = new Regex(sMatchPatternReportHtml, RegexOptions.IgnoreCase);
                MatchCollection mtchCollection_ReportHtml = scanTypeRegex.Matches(sScanReportHtml);
                if (mtchCollection_ReportHtml.Count != 1)
                {
                    Logger.i("file not allow format , path = " + sFilePath);
                    return "FORMAT_NO_SUPPORT";
                }

                GroupCollection oGroups = mtchCollection_ReportHtml[0].Groups;

                if (oGroups.Count != 2)
                {
                    Logger.i("file not allow format detail, path = " + sFilePath);
                    return "FORMAT_NO_SUPPORT";
                }

                // The captured text is used as the dictionary key exactly as written, case
                // included; an unknown key makes the indexer throw KeyNotFoundException.
                string sReportType = oGroups[1].Value;
                sLocalHtml = Functions.createApplicationFolder() + dicTypeNameFor2400[sReportType].saveFileName;
                if (sLocalHtml == null)
                {
                    return "FORMAT_NO_SUPPORT";
                }

                // Passes the whole file text on; saveReportToFile picks out the rows using this
                // kind's htmlITAG.
                dicTypeNameFor2400[sReportType].saveReportToFile(sScanReportHtml);

                return "SUCCEED";
            }
            catch (KeyNotFoundException)
            {
                Logger.i("unknown test type, go check <landaren type = ?> in html, path = " + sFilePath);
                return "FORMAT_NO_SUPPORT";
            }
            catch (SecurityException)
            {
                Logger.i("file permission not allow , path = " + sFilePath);
                return "FORMAT_NO_SUPPORT";
            }
            catch (System.IO.IOException)
            {
                Logger.i("read file exception, path = " + sFilePath);
                return "KNOW_ERROR";
            }
            catch (Exception)
            {
                Logger.i("other exception, path = " + sFilePath);
                return "KNOW_ERROR";
            }
        }



        /// <summary>
        /// Fills this kind's row template from one comma-separated device record and returns the
        /// HTML. &lt;{$TEST_NO}&gt; always becomes 0000; the save methods later write the real ids.
        /// The record is split on every comma with no quoting, so a field that contains a comma
        /// shifts all later fields.
        /// </summary>
        public string ConvertRawData(String rawData)
        {
            Logger.i(rawData);
            String returnData = getTableHTML();
            returnData = returnData.Replace("<{$TEST_NO}>", String.Format("{0:0000}", 0));

            Dictionary<String, String> data = new Dictionary<String, String>();
            string[] dataSplit = rawData.Split(',');
            // Fewer fields than rawDataColumns throws IndexOutOfRangeException; extra fields are
            // ignored, and values keep any surrounding spaces.
            for (int i = 0; i < rawDataColumns.Length; i++)
            {
                data.Add(rawDataColumns[i], dataSplit[i]);
            }

            foreach (string column in testResultColumns)
            {
                // Placeholders are only filled when the connected device is BT1100HD. For any
                // other device the template comes back with its <{$...}> markers intact, apart
                // from TEST_NO.
                if (Constance.CONNECT_DEVICE == "BT1100HD")
                {
                    String convValue;
                    // Each case reads fixed raw keys. If this kind's rawDataColumns lack one of
                    // them, the indexer throws KeyNotFoundException and the whole conversion
                    // fails.
                    switch (column)
                    {
                        // Codes 1 to 5 map to resource texts; any other value, empty text
                        // included, becomes N/A.
                        case "TEST_TYPE":
                            if (data["test_type"] == "1") { convValue = Translator.getCurrentValue("resTestType_BT"); }
                            else if (data["test_type"] == "2") { convValue = Translator.getCurrentValue("resTestType_SysT"); }
                            else if (data["test_type"] == "3") { convValue = Translator.getCurrentValue("resTestType_IVT"); }
                            else if (data["test_type"] == "4") { convValue = Translator.getCurrentValue("resTestType_PT"); }
                            else if (data["test_type"] == "5") { convValue = Translator.getCurrentValue("resTestType_Truck"); }
                            else { convValue = "N/A"; }
                            break;

                        case "TEST_RESULT":
                            // Codes 1 to 8 map to the resource key numbered one lower, e.g. "3"
                            // gives resResultType_2.
                            if (data["test_result"] == "1") { convValue = Translator.getCurrentValue("resResultType_0"); }
                            else if (data["test_result"] == "2") { convValue = Translator.getCurrentValue("resResultType_1"); }
                            else if (data["test_result"] == "3") { convValue = Translator.getCurrentValue("resResultType_2"); }
                            else if (data["test_result"] == "4") { convValue = Translator.getCurrentValue("resResultType_3"); }
                            else if (data["test_result"] == "5") { convValue = Translator.getCurrentValue("resResultType_4"); }
                            else if (data["test_result"] == "6") { convValue = Translator.getCurrentValue("resResultType_5"); }
                            else if (data["test_result"] == "7") { convValue = Translator.getCurrentValue("resResultType_6"); }
                            else if (data["test_result"] == "8") { convValue = Translator.getCurrentValue("resResultType_7"); }
                            else { convValue = "N/A"; }
                            break;

                        case "BATTERY_TYPE":
                            // Codes 0 to 4 map to the resource key with the same number; anything
                            // else becomes N/A.
                            if (data["battery_type"] == "0") { convValue = Translator.getCurrentValue("resBatteryType_0"); }
                            else if (data["battery_type"] == "1") { convValue = Translator.getCurrentValue("resBatteryType_1"); }
                            else if (data["battery_type"] == "2") { convValue = Translator.getCurrentValue("resBatteryType_2"); }
                            else if (data["battery_type"] == "3") { convValue = Translator.getCurrentValue("resBatteryType_3"); }
                            else if (data["battery_type"] == "4") { convValue = Translator.getCurrentValue("resBatteryType_4"); }
                            else { convValue = "N/A"; }
                            break;

                        case "DATE_TIME":
                            convValue = data["date_time"];
                            DateTime.Parse(convValue, CultureInfo.InvariantCulture);
                            // Parses with the invariant culture and throws FormatException on
                            // unreadable text. In a custom format "/" stands for the culture's
                            // date separator, so the invariant culture keeps the slashes on every
                            // machine. saveTo9999 finds date cells by their slashes.
                            convValue = DateTime.Parse(convValue, CultureInfo.InvariantCulture).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                            break;
                        

                        // Parsed and formatted like DATE_TIME, but applied to the battery part's
                        // timestamp.
                        case "BATTERY_DATE_TIME":
                            convValue = data["battery_date_time"];
                            DateTime.Parse(convValue, CultureInfo.InvariantCulture);
                            convValue = DateTime.Parse(convValue, CultureInfo.InvariantCulture).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                            break;


                        // Parsed and formatted like DATE_TIME, but applied to the system part's
                        // timestamp.
                        case "SYSTEM_DATE_TIME":
                            convValue = data["system_date_time"];
                            DateTime.Parse(convValue, CultureInfo.InvariantCulture);
                            convValue = DateTime.Parse(convValue, CultureInfo.InvariantCulture).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                            break;


                        // Uses fixed English texts instead of resource keys, so these labels do
                        // not follow the selected language.
                        case "BATTERY_CONDITION":
                            if (data["battery_condition"] == "1") { convValue = "GOOD & PASS"; }
                            else if (data["battery_condition"] == "2") { convValue = "GOOD & RECHARGE"; }
                            else if (data["battery_condition"] == "3") { convValue = "BAD & REPLACE"; }
                            else if (data["battery_condition"] == "4") { convValue = "CAUTION"; }
                            else if (data["battery_condition"] == "5") { convValue = "RECHARGE RETEST"; }
                            else if (data["battery_condition"] == "6") { convValue = "BADCELL REPLACE"; }
                            else if (data["battery_condition"] == "7") { convValue = "GOOD PACK"; }
                            else if (data["battery_condition"] == "8") { convValue = "CHECK PACK"; }
                            else { convValue = "N/A"; }
                            break;

                        case "CCA_RATING":
                            if (data["cca_rating"] == "0") { convValue = Translator.getCurrentValue("resRateType_0"); }
                            else if (data["cca_rating"] == "1") { convValue = Translator.getCurrentValue("resRateType_1"); }
                            else if (data["cca_rating"] == "2") { convValue = Translator.getCurrentValue("resRateType_2"); }
                            else if (data["cca_rating"] == "3") { convValue = Translator.getCurrentValue("resRateType_3"); }
                            else if (data["cca_rating"] == "4") { convValue = Translator.getCurrentValue("resRateType_4"); }
                            else if (data["cca_rating"] == "5") { convValue = Translator.getCurrentValue("resRateType_5"); }
                            else if (data["cca_rating"] == "6") { convValue = Translator.getCurrentValue("resRateType_6"); }
                            else { convValue = "N/A"; }
                            break;

                        // For rating code 4 the raw set_cca text is kept as it is. Otherwise
                        // Int32.Parse normalises it, e.g. "0540" becomes "540", and non-numeric
                        // text throws FormatException.
                        case "SET_CCA":
                            if (data["cca_rating"] == "4") { convValue = data["set_cca"]; }
                            else { convValue = Int32.Parse(data["set_cca"]).ToString(); }
                            break;

                        case "TESTED_CCA":
                            convValue = Int32.Parse(data["test_cca"]).ToString();
                            break;

                        // Appends V to the raw text without parsing it, e.g. "12.45" gives
                        // "12.45V".
                        case "TESTED_VOLT":
                            convValue = data["voltage"] + "V";
                            break;

                        // The literal texts ">0" and "<0" map to resource texts. Otherwise °F = °C
                        // × 1.8 + 32, rounded to one decimal with midpoints away from zero: "25"
                        // gives "25°C / 77°F" and "-3" gives "-3°C / 26.6°F". The °F number is
                        // formatted with the current culture, so its decimal mark can be a comma.
                        case "TEMP":
                            if (data["temp"] == ">0") { convValue = Translator.getCurrentValue("resTempAbove0"); }
                            else if (data["temp"] == "<0") { convValue = Translator.getCurrentValue("resTempUnder0"); }
                            else
                            {
                                Int32 iTempCelsius = Convert.ToInt32(data["temp"]);
                                double iTempFahrenheit = iTempCelsius * 1.8 + 32;
                                iTempFahrenheit = Math.Round(iTempFahrenheit, 1, MidpointRounding.AwayFromZero);
                                convValue = iTempCelsius + "°C / " + iTempFahrenheit + "°F";
                            }
                            break;

                        // Floors instead of rounding: "-1" gives -1.8 + 32 = 30.2, shown as
                        // "30°F", while "25" gives "77°F".
                        case "TEMP_F":
                            convValue = data["temp_c"];
                            double dTempFahrenheit = Int32.Parse(convValue) * 1.8 + 32;
                            Int16 newTempFahrenheit = Convert.ToInt16(Math.Floor(dTempFahrenheit));
                            convValue = newTempFahrenheit + "°F";
                            break;

                        // Int32.Parse drops leading zeros, e.g. "085" gives "85%"; non-numeric
                        // text throws.
                        case "SOH":
                            convValue = data["soh"];
                            convValue = Int32.Parse(convValue) + "%";
                            break;

                        case "SOC":
                            convValue = data["soc"];
                            convValue = Int32.Parse(convValue) + "%";
                            break;

                        // For test_type 4 the channel follows pack_number_of_test_data, where "0"
                        // gives 24V and anything else 12V. Other types map channel codes 1, 2 and
                        // 3 to 6V, 12V and 24V.
                        case "SYSTEM_VOLTAGE_CHANNEL":
                            if (data["test_type"] == "4")
                            {
                                if (data["pack_number_of_test_data"] == "0") { convValue = "24V"; }
                                else { convValue = "12V"; }
                            }
                            else
                            {
                                if (data["system_voltage_channel"] == "1") { convValue = "6V"; }
                                else if (data["system_voltage_channel"] == "2") { convValue = "12V"; }
                                else if (data["system_voltage_channel"] == "3") { convValue = "24V"; }
                                else { convValue = "N/A"; }
                            }
                            break;

                        // The words high and low map to the same resource texts as voltage states
                        // 3 and 1; any other text gets a milliohm unit appended.
                        case "IR":
                            if (data["ir"] == "high") { convValue = Translator.getCurrentValue("resSystemTestVoltType_3"); }
                            else if (data["ir"] == "low") { convValue = Translator.getCurrentValue("resSystemTestVoltType_1"); }
                            else { convValue = data["ir"] + "mΩ"; }
                            break;

                        case "BATTERY_IN_VEHICLE":
                            if (data["battery_in_vehicle"] == "0") { convValue = Translator.getCurrentValue("resColumnNO"); }
                            else { convValue = Translator.getCurrentValue("resColumnYES"); }
                            break;

                        case "BATTERY_CHARGED":
                            if (data["battery_charged"] == "0") { convValue = Translator.getCurrentValue("resColumnNO"); }
                            else if (data["battery_charged"] == "1") { convValue = Translator.getCurrentValue("resColumnYES"); }
                            else { convValue = "N/A"; }
                            break;

                        case "CABLE_RESISTANCE":
                            if (data["cable_resistance"] == ">1000") { convValue = Translator.getCurrentValue("resCableResistance_0"); }
                            else { convValue = data["cable_resistance"]; }
                            break;

                        case "VIN":
                            convValue = data["vin"];
                            break;

                        // A result code of 0 shows --.--V whatever cranking_volt holds;
                        // RIPPLE_VOLTAGE below follows the same rule.
                        case "CRANKING_VOLTAGE":
                            if (data["cranking_result"] == "0") { convValue = "--.--V"; }
                            else { convValue = data["cranking_volt"] + "V"; }
                            break;

                        case "CRANKING_VOLTAGE_State":
                            if (data["cranking_result"] == "0") { convValue = Translator.getCurrentValue("resSystemTestVoltType_0"); }
                            else if (data["cranking_result"] == "1") { convValue = Translator.getCurrentValue("resSystemTestVoltType_1"); }
                            else if (data["cranking_result"] == "2") { convValue = Translator.getCurrentValue("resSystemTestVoltType_2"); }
                            else if (data["cranking_result"] == "3") { convValue = Translator.getCurrentValue("resSystemTestVoltType_3"); }
                            else { convValue = "N/A"; }
                            break;

                        // Reads idle_volt, where both "0" and the dash text give --.--V;
                        // LOAD_ON_VOLTAGE applies the same rule to load_volt.
                        case "LOAD_OFF_VOLTAGE":
                            if (data["idle_volt"] == "0") { convValue = "--.--V"; }
                            else if (data["idle_volt"] == "--.--") { convValue = "--.--V"; }
                            else { convValue = data["idle_volt"] + "V"; }
                            break;

                        case "LOAD_OFF_VOLTAGE_State":
                            if (data["idle_result"] == "0") { convValue = Translator.getCurrentValue("resSystemTestVoltType_0"); }
                            else if (data["idle_result"] == "1") { convValue = Translator.getCurrentValue("resSystemTestVoltType_1"); }
                            else if (data["idle_result"] == "2") { convValue = Translator.getCurrentValue("resSystemTestVoltType_2"); }
                            else if (data["idle_result"] == "3") { convValue = Translator.getCurrentValue("resSystemTestVoltType_3"); }
                            else { convValue = "N/A"; }
                            break;

                        case "LOAD_ON_VOLTAGE":
                            if (data["load_volt"] == "0") { convValue = "--.--V"; }
                            else if (data["load_volt"] == "--.--") { convValue = "--.--V"; }
                            else { convValue = data["load_volt"] + "V"; }
                            break;

                        case "LOAD_ON_VOLTAGE_State":
                            if (data["load_result"] == "0") { convValue = Translator.getCurrentValue("resSystemTestVoltType_0"); }
                            else if (data["load_result"] == "1") { convValue = Translator.getCurrentValue("resSystemTestVoltType_1"); }
                            else if (data["load_result"] == "2") { convValue = Translator.getCurrentValue("resSystemTestVoltType_2"); }
                            else if (data["load_result"] == "3") { convValue = Translator.getCurrentValue("resSystemTestVoltType_3"); }
                            else { convValue = "N/A"; }
                            break;

                        case "RIPPLE_VOLTAGE":
                            if (data["ripple_result"] == "0") { convValue = "--.--V"; }
                            else { convValue = data["ripple_volt"] + "V"; }
                            break;

                        case "RIPPLE_VOLTAGE_State":
                            if (data["ripple_result"] == "0") { convValue = Translator.getCurrentValue("resSystemTestVoltType_0"); }
                            else if (data["ripple_result"] == "1") { convValue = Translator.getCurrentValue("resSystemTestVoltType_1"); }
                            else if (data["ripple_result"] == "2") { convValue = Translator.getCurrentValue("resSystemTestVoltType_2"); }
                            else if (data["ripple_result"] == "3") { convValue = Translator.getCurrentValue("resSystemTestVoltType_3"); }
                            else { convValue = "N/A"; }
                            break;

                        case "TEST_CODE":
                            convValue = data["test_code"];
                            break;

                        case "CRANKING_TIME":
                            convValue = (Convert.ToDouble(data["cranking_time"]) / 1000.0).ToString() + "(s)";
                            break;

                        case "DISEL_CHECK":
                            if (data["disel_check"] == "0") { convValue = Translator.getCurrentValue("resColumnNO"); }
                            else if (data["disel_check"] == "1") { convValue = Translator.getCurrentValue("resColumnYES"); }
                            else { convValue = "N/A"; }
                            break;

                        case "TEST_DATA":
                            if (data["test_data"] == "0") { convValue = Translator.getCurrentValue("resTestData_0"); }
                            else { convValue = "N/A"; }
                            break;

                        // When number_of_test_data is "0", group_info is shown alone; otherwise
                        // the two are joined with a slash, e.g. 2 and 3 give "2/3".
                        case "GROUP_INFO":
                            if (data["number_of_test_data"] == "0") { convValue = data["group_info"]; }
                            else { convValue = data["number_of_test_data"] + "/" + data["group_info"]; }
                            break;

                        case "NUMBER_OF_TEST_DATA":
                            if (data["number_of_test_data"] == "0") { convValue = data["group_info"]; }
                            else { convValue = data["number_of_test_data"] + "/" + data["group_info"]; }
                            break;

                        // The TRUCK_ cases jump to the plain battery cases and therefore read the
                        // same raw keys.
                        case "TRUCK_TESTED_VOLT":
                            goto case "TESTED_VOLT";

                        case "TRUCK_TESTED_CCA":
                            goto case "TESTED_CCA";

                        case "TRUCK_IR":
                            goto case "IR";

                        case "TRUCK_BATTERY_CHARGED":
                            goto case "BATTERY_CHARGED";

                        case "TRUCK_TEST_RESULT":
                            goto case "TEST_RESULT";

                        case "TRUCK_SOH":
                            goto case "SOH";

                        case "TRUCK_SOC":
                            goto case "SOC";

                        case "TRUCK_TEMP":
                            goto case "TEMP";

                        case "PACK_TEST_DATE_TIME":
                            convValue = data["pack_date_time"];
                            break;

                        case "BATTERY1_DATE_TIME":
                            convValue = data["battery_date_time1"];
                            break;

                        case "BATTERY2_DATE_TIME":
                            convValue = data["battery_date_time2"];
                            break;

                        // Always shows the NO text, whatever the record holds; the per-pack charge
                        // state is shown through PACK_DATA_BATTERY_CHARGED.
                        case "PACK_BATTERY_CHARGED":
                            convValue = Translator.getCurrentValue("resColumnNO");
                            break;

                        case "PACK_INFO":
                            if (data["pack_number_of_test_data"] == "0") { convValue = data["pack_info"]; }
                            else { convValue = data["pack_number_of_test_data"] + "/" + data["pack_info"]; }
                            break;

                        case "PACK_DATE_TIME":
                            convValue = data["pack_date_time"];
                            break;

                        case "CONNECTION_RESULT":
                            if (data["connection_result"] == "0") { convValue = Translator.getCurrentValue("resConnectionResult_0"); }
                            else if (data["connection_result"] == "1") { convValue = Translator.getCurrentValue("resConnectionResult_1"); }
                            else { convValue = "N/A"; }
                            break;

                        // Codes 0 to 2 map to resource keys with the same number; anything else
                        // becomes N/A.
                        case "PACK_TEST_DATA":
                            if (data["pack_number_of_test_data"] == "0") { convValue = Translator.getCurrentValue("resTestData_0"); }
                            else if (data["pack_number_of_test_data"] == "1") { convValue = Translator.getCurrentValue("resTestData_1"); }
                            else if (data["pack_number_of_test_data"] == "2") { convValue = Translator.getCurrentValue("resTestData_2"); }
                            else { convValue = "N/A"; }
                            break;

                        case "PACK_BATTERY_TYPE":
                            if (data["pack_battery_type"] == "0") { convValue = Translator.getCurrentValue("resBatteryType_0"); }
                            else if (data["pack_battery_type"] == "1") { convValue = Translator.getCurrentValue("resBatteryType_1"); }
                            else if (data["pack_battery_type"] == "2") { convValue = Translator.getCurrentValue("resBatteryType_2"); }
                            else if (data["pack_battery_type"] == "3") { convValue = Translator.getCurrentValue("resBatteryType_3"); }
                            else if (data["pack_battery_type"] == "4") { convValue = Translator.getCurrentValue("resBatteryType_4"); }
                            else { convValue = "N/A"; }
                            break;

                        case "PACK_CCA_RATING":
                            if (data["pack_cca_rating"] == "0") { convValue = Translator.getCurrentValue("resRateType_0"); }
                            else if (data["pack_cca_rating"] == "1") { convValue = Translator.getCurrentValue("resRateType_1"); }
                            else if (data["pack_cca_rating"] == "2") { convValue = Translator.getCurrentValue("resRateType_2"); }
                            else if (data["pack_cca_rating"] == "3") { convValue = Translator.getCurrentValue("resRateType_3"); }
                            else if (data["pack_cca_rating"] == "4") { convValue = Translator.getCurrentValue("resRateType_4"); }
                            else if (data["pack_cca_rating"] == "5") { convValue = Translator.getCurrentValue("resRateType_5"); }
                            else if (data["pack_cca_rating"] == "6") { convValue = Translator.getCurrentValue("resRateType_6"); }
                            else { convValue = "N/A"; }
                            break;

                        case "PACK_SET_CCA":
                            if (data["pack_cca_rating"] == "4") { convValue = data["pack_set_cca"]; }
                            else { convValue = Int32.Parse(data["pack_set_cca"]).ToString(); }
                            break;

                        case "PACK_DATA_BATTERY_CHARGED":
                            if (data["pack_battery_charged"] == "0") { convValue = Translator.getCurrentValue("resColumnNO"); }
                            else if (data["pack_battery_charged"] == "1") { convValue = Translator.getCurrentValue("resColumnYES"); }
                            else { convValue = "N/A"; }
                            break;

                        // "---" marks a missing per-pack reading and passes through unchanged here
                        // and in the PACK_ cases that follow.
                        case "PACK_TESTED_VOLT":
                            if (data["pack_battery_voltage"] == "---") { convValue = data["pack_battery_voltage"]; }
                            else { convValue = data["pack_battery_voltage"] + "V"; }
                            break;

                        case "PACK_SOH":
                            if (data["pack_soh"] == "---") { convValue = data["pack_soh"]; }
                            else { convValue = Int32.Parse(data["pack_soh"]) + "%"; }
                            break;

                        case "PACK_SOC":
                            if (data["pack_soc"] == "---") { convValue = data["pack_soc"]; }
                            else { convValue = Int32.Parse(data["pack_soc"]) + "%"; }
                            break;

                        case "PACK_IR":
                            if (data["pack_ir"] == "---") { convValue = data["pack_ir"]; }
                            else
                            {
                                if (data["pack_ir"] == "high") { convValue = Translator.getCurrentValue("resSystemTestVoltType_3"); }
                                else if (data["pack_ir"] == "low") { convValue = Translator.getCurrentValue("resSystemTestVoltType_1"); }
                                else { convValue = data["pack_ir"] + "mΩ"; }
                            }
                            break;

                        case "PACK_TEST_CCA":
                            if (data["pack_test_cca"] == "---") { convValue = data["pack_test_cca"]; }
                            else { convValue = Int32.Parse(data["pack_test_cca"]).ToString(); }
                            break;

                        case "PACK_TEMP":
                            if (data["pack_temp"] == ">0") { convValue = Translator.getCurrentValue("resTempAbove0"); }
                            else if (data["pack_temp"] == "<0") { convValue = Translator.getCurrentValue("resTempUnder0"); }
                            else
                            {
                                Int32 iTempCelsius = Convert.ToInt32(data["pack_temp"]);
                                double iTempFahrenheit = iTempCelsius * 1.8 + 32;
                                iTempFahrenheit = Math.Round(iTempFahrenheit, 1, MidpointRounding.AwayFromZero);
                                convValue = iTempCelsius + "°C / " + iTempFahrenheit + "°F";
                            }
                            break;

                        // Codes 1 to 6 and 9 to 11 map to the resource key numbered one lower; 7,
                        // 8 and any other value give N/A.
                        case "PACK_TEST_RESULT":
                            if (data["pack_test_result"] == "1") { convValue = Translator.getCurrentValue("resResultType_0"); }
                            else if (data["pack_test_result"] == "2") { convValue = Translator.getCurrentValue("resResultType_1"); }
                            else if (data["pack_test_result"] == "3") { convValue = Translator.getCurrentValue("resResultType_2"); }
                            else if (data["pack_test_result"] == "4") { convValue = Translator.getCurrentValue("resResultType_3"); }
                            else if (data["pack_test_result"] == "5") { convValue = Translator.getCurrentValue("resResultType_4"); }
                            else if (data["pack_test_result"] == "6") { convValue = Translator.getCurrentValue("resResultType_5"); }
                            else if (data["pack_test_result"] == "9") { convValue = Translator.getCurrentValue("resResultType_8"); }
                            else if (data["pack_test_result"] == "10") { convValue = Translator.getCurrentValue("resResultType_9"); }
                            else if (data["pack_test_result"] == "11") { convValue = Translator.getCurrentValue("resResultType_10"); }
                            else { convValue = "N/A"; }
                            break;

                        // Columns without a case, such as the warranty columns VOLTAGE or RATING,
                        // become N/A.
                        default:
                            convValue = "N/A";
                            break;
                    }
                    // Replaces every occurrence of the placeholder, so one column may appear
                    // several times in the template.
                    returnData = returnData.Replace("<{$" + column + "}>", convValue);
                }
            }
            return returnData;
        }
        /// <summary>
        /// Writes txt to fileName and replaces any existing file, after making sure a line break
        /// follows the marker comment. txt must contain that marker, and the two characters
        /// compared are Environment.NewLine, CR LF on Windows. A StreamWriter built from a path
        /// alone writes UTF-8 without a byte order mark.
        /// </summary>
        public static void saveTxtFile(string fileName, String txt)
        {
            //220 case not append /n ,so landaren will scan false.
            string WORK_AROUND_STRING = "<!-- saved from url=(0016)http://localhost -->";
            if (txt.Substring(txt.IndexOf(WORK_AROUND_STRING) + WORK_AROUND_STRING.Length, 2) != Environment.NewLine)
            {
                txt = txt.Insert(txt.IndexOf(WORK_AROUND_STRING) + WORK_AROUND_STRING.Length, Environment.NewLine);
            }

            using (var writer = new System.IO.StreamWriter(fileName))
            {
                // Text is written in slices of this size: 250,000 characters go out as 100,000,
                // 100,000 and 50,000, and the file content is the same as with one Write.
                int slice = 100 * 1000; //100000 word is suitable
                for (int l = 0; l < txt.Length; l += slice)
                {
                    if (txt.Length - l < slice)
                    {
                        writer.Write(txt.Substring(l, txt.Length - l));
                    }
                    else
                    {
                        writer.Write(txt.Substring(l, slice));
                    }
                }
            }
        }

        /// <summary>
        /// Performs the same merge as saveReportToFile, with two differences. Duplicates are found
        /// after the seconds of the row's first date cell are replaced by a counter, and the id is
        /// written into a fourth place inside single quotes. There is no warrantyCode exception
        /// here. Each row's data tail must hold a date cell shaped digits/digits/digits
        /// digits:digits:digits, or rSearchCollection[0] throws.
        /// </summary>
        public void saveTo9999(string sHtml)
        {
            string sSaveFile = null;
            string sBackupFile = null;
            sSaveFile = Functions.createApplicationFolder() + saveFileName;
            sBackupFile = Constance.BATTERY_COPY_PATH + saveFileName;
            UInt16 iTagEndCount = htmlITAG;

            if (System.IO.File.Exists(sSaveFile))
            {
                string sExistsHtml = getReportHTML();
                string sMatchPattern = "<td>(\\d){4}</td>";
                Regex sRegex = new Regex(sMatchPattern, RegexOptions.IgnoreCase);
                MatchCollection sCollection = sRegex.Matches(sExistsHtml);
                if (sCollection.Count == 0)
                {
                    sHtml = resortReportData(sHtml, iTagEndCount);
                    saveTxtFile(sSaveFile, sHtml);
                }
                else
                {
                    sHtml = inverseDataSort(sHtml, iTagEndCount);


                    /* other decided resort the index bydate ,then reversal index saving.*/
                    string sReportPattern = "(<tr id=\"\\d{4}\">" +
                                             "([^>]+>){12})" +
                                             "([^>]+>){" + (iTagEndCount - 12) + "}";
                    Regex rSaveRegex = new Regex(sReportPattern, RegexOptions.IgnoreCase);
                    // Extends the resortReportData pattern: after the six-token input it captures
                    // four digits between single quotes (group 7) before the value attribute, so
                    // the replacement writes the new id into four places.
                    String sIdReplacePattern = "(<tr id=\")(\\d){4}(\">[^>]+>[\\s]*<input [^\\s]+ [^\\s]+ id=\")(\\d{4})(\"[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[^>]+>[\\s]*)(<input [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^\\s]+ [^']+')(\\d{4})('[^\\s]+ value=\"[^\"]*)(\"[^>]+>[^>]+>[^>]+>)(\\d{4})";
                    int iFinalIdNum = getInsertLastId();
                    int iCreateIdmark = iFinalIdNum;
                    int iLastAllIdCount = getAllIndexFromExistHtml(sExistsHtml);
                    StringBuilder rSaveBuilder = new StringBuilder("");
                    int iProcessCountAmount = 0;
                    double dAcount = rSaveRegex.Matches(sHtml).Count;
                    foreach (Match m in rSaveRegex.Matches(sHtml))
                    {
                        String singleRowContext = m.Groups[0].Value.Replace(m.Groups[1].Value, "");

                        int iLocalLastId = iLastAllIdCount + 1;
                        // The counter is the current row count plus one and only changes after a
                        // row is added. Example: with 6 rows counted, a date cell ending in
                        // :33</td> becomes : 7</td>, with a space before the counter.
                        string sSearchDatePattern = "(<td>\\d+/\\d+/\\d+ \\d+:\\d+:)(\\d+)(</td>)";

                        Regex rSearchRegex = new Regex(sSearchDatePattern, RegexOptions.IgnoreCase);

                        MatchCollection rSearchCollection = rSearchRegex.Matches(singleRowContext);
                        // strFindDateTime keeps the changed date cell so that it can be swapped
                        // into the full row once the row is accepted.
                        string strFindDateTime = Regex.Replace(rSearchCollection[0].ToString(), sSearchDatePattern, "$1 " + iLocalLastId.ToString() + "$3");
                        singleRowContext = Regex.Replace(singleRowContext, sSearchDatePattern, "$1 " + iLocalLastId.ToString() + "$3");
                        // The duplicate test compares the tail, with its seconds already replaced
                        // by the counter, against the saved report.
                        if (!sExistsHtml.Contains(singleRowContext))
                        {
                            if (iLastAllIdCount + 1 > Constance.DATA_LIMIT_NUMBER)
                            {
                                showDataCountOver();
                                throw new Exception("");
                            }
                            iCreateIdmark++;
                            if (iCreateIdmark > Constance.DATA_LIMIT_NUMBER)
                            {
                                iCreateIdmark = 1;
                            }
                            iLastAllIdCount++;

                            
                            string strResortTrContext = m.Groups[0].Value;
                            // Writes the counter version of the date cell into the row that will
                            // be stored.
                            strResortTrContext = strResortTrContext.Replace(rSearchCollection[0].ToString(), strFindDateTime);

                            string strNumberStr = iCreateIdmark.ToString();
                            strNumberStr = strNumberStr.PadLeft(4, '0');
                            Regex rIdRegex = new Regex(sIdReplacePattern, RegexOptions.IgnoreCase);

                            MatchCollection rIdCollection = rIdRegex.Matches(strResortTrContext);
                            // Group 2 is dropped, and groups 4 and 7 are not carried over, so the
                            // padded id is written into four positions.
                            string strRowWillResert = Regex.Replace(rIdCollection[0].ToString(), sIdReplacePattern, "$1<{@NUMBER}>$3<{@NUMBER}>$5$6<{@NUMBER}>$8$9<{@NUMBER}>");
                            strRowWillResert = strRowWillResert.Replace("<{@NUMBER}>", strNumberStr);
                            strResortTrContext = strResortTrContext.Replace(rIdCollection[0].ToString(), strRowWillResert);

                            rSaveBuilder.Insert(0, strResortTrContext);

                            iFinalIdNum = iCreateIdmark;
                        }
                        if (didProcessImportData != null)
                        {
                            int iProcess = (int)((++iProcessCountAmount) / dAcount * 100);
                            didProcessImportData(iProcess);
                        }

                    }

                    string strExistsPattern = "(<tr id=\".{4}\">" +
                                                     ".*" +
                                                     "</tr>)";
                    // As in saveReportToFile, the new rows go in front of the existing block, held
                    // in $1, and literal dollar signs in them are doubled.
                    sExistsHtml = Regex.Replace(sExistsHtml, strExistsPattern, rSaveBuilder.ToString().Replace("$", "$$") + "$1");  // the one of better solution
                    saveTxtFile(sSaveFile, sExistsHtml);

                }
            }
            else
            {
                sHtml = resortReportData(sHtml, iTagEndCount);
                saveTxtFile(sSaveFile, sHtml);
            }
        }
    }
}
