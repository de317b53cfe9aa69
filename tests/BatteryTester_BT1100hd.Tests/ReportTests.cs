/*
 * These xUnit tests cover the stored report of the battery test type: building report pages from
 * device lines, saving them, and then importing, deleting, editing and converting rows. Each test
 * first deletes every stored report file, because the files live in the application folder and
 * would otherwise carry over between tests. Page builds HTML the way a download does, and
 * StoredRows and Cells read results back by regex. Tests that change shared static settings
 * (Constance values, the thread culture) restore them in finally blocks so later tests see the
 * defaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BatteryTester_BT1100hd.DeviceDataConverter;
using Xunit;

namespace BatteryTester_BT1100hd.Tests
{
    /// <summary>
    /// The stored reports through TestType, as the program calls it, in the test output folder.
    /// Each test starts from no stored report.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Four device lines. Their last field is what StoredRows later reads from the VIN cell, so
        /// VINA, VINB, VINC and VINX identify the rows in the assertions.
        /// </summary>
        const string BATTERY_A = "1,0,12.65,2,0,550,530,4.52,1,1,1,96,88,25,2026/12/01 10:20:30,VINA";
        const string BATTERY_B = "1,1,12.40,2,1,600,480,5.10,2,1,0,80,70,20,2026/12/02 11:00:00,VINB";
        const string BATTERY_C = "1,2,12.10,2,2,700,420,6.00,3,0,1,60,50,15,2026/12/03 12:00:00,VINC";
        const string BATTERY_X = "1,3,11.90,2,3,500,300,7.00,4,0,0,40,30,10,2026/12/04 13:00:00,VINX";

        static readonly TestType battery = TestType.batteryTestFor2400;

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one.
        /// </summary>
        public ReportTests()
        {
            Constance.CONNECT_DEVICE = "BT1100HD";
            ClearStored();
        }

        internal static void ClearStored()
        {
            // Deletes the stored file of each known type. File.Delete does nothing when the file
            // is absent, so a clean folder is fine.
            foreach (TestType type in TestType.dicRepresentTypeFor2400.Values)
                File.Delete(StoredPath(type));
        }

        internal static string StoredPath(TestType type)
        {
            // The folder path and the file name are joined by plain concatenation, with no
            // separator added here.
            return Functions.createApplicationFolder() + type.saveFileName;
        }

        // A report page of device lines, built as the download builds it: each row goes in front.
        static string Page(TestType type, params string[] lines)
        {
            // Each converted row is put in front of the rows so far, so the last argument ends up
            // on top. Page(C, B, A) gives rows A, B, C from top to bottom.
            string sRows = "";
            foreach (string line in lines)
                sRows = type.ConvertRawData(line) + sRows;
            // Fills the template's content placeholder with the rows and empties the image
            // placeholder.
            return type.getThemeHTML().Replace("<{$CONTENT}>", sRows).Replace("<{$IMAGE_URL}>", "");
        }

        // The stored rows from top to bottom, as "id VIN".
        internal static string[] StoredRows(TestType type)
        {
            // Without the Singleline option, ".*?" stops at a line break, so a row id is paired
            // only with a VIN cell on the same line, and only with the first one after it.
            return Regex.Matches(type.getReportHTML(), "<tr id=\"(\\d{4})\">.*?<td class=\"VIN\">([^<]*)</td>")
                .Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();
        }

        static string Cell(string sRow, string sColumn)
        {
            // If the column is missing, indexing the empty array throws, which fails the test.
            return Cells(sRow, sColumn)[0];
        }

        // The values of one column, top to bottom.
        internal static string[] Cells(string sHtml, string sColumn)
        {
            // "[^<]*" captures only text up to the next tag, so a cell holding markup is not
            // matched.
            return Regex.Matches(sHtml, "<td class=\"" + sColumn + "\">([^<]*)</td>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void ImportGivesNewRowsTheIdsAboveTheTopStoredIdAndSkipsStoredRows()
        {
            // Trace: the first save stores A, B, C with ids 0003, 0002, 0001, and the edit gives A
            // the note. The copy keeps that report; then a new report X (0002) over C (0001) is
            // stored. On import, C is already stored and skipped, while B and A get 0003 and 0004
            // above the top id 0002. A keeps its note.
            string sSaved = Path.Combine(Path.GetTempPath(), "battery-report-import.html");
            battery.saveReportToFile(Page(battery, BATTERY_C, BATTERY_B, BATTERY_A));
            Assert.True(battery.editDataByArray("0003", "cost $1"));
            File.Copy(StoredPath(battery), sSaved, true);
            File.Delete(StoredPath(battery));
            battery.saveReportToFile(Page(battery, BATTERY_C, BATTERY_X));

            Assert.Equal("SUCCEED", TestType.importReportByString(sSaved));

            Assert.Equal(new[] { "0004 VINA", "0003 VINB", "0002 VINX", "0001 VINC" }, StoredRows(battery));
            // "[^\n]*?" keeps the match inside row 0004's line, and "\$" matches the literal
            // dollar sign of the note.
            Assert.Matches("<tr id=\"0004\">[^\\n]*?value=\"cost \\$1\"", battery.getReportHTML());
        }

        [Fact]
        public void ImportRefusesFilesWithoutAKnownTypeMarker()
        {
            // One file loses its type marker and the other names a different test type. A third
            // path that does not exist is added below. All three must be refused without creating
            // a stored report.
            string sNoMarker = Path.Combine(Path.GetTempPath(), "report-without-marker.html");
            File.WriteAllText(sNoMarker, Page(battery, BATTERY_A).Replace("<landaren type=\"BATTERY TEST\"/>", ""));
            string sUnknownType = Path.Combine(Path.GetTempPath(), "report-of-unknown-type.html");
            File.WriteAllText(sUnknownType, Page(battery, BATTERY_A).Replace("BATTERY TEST", "START STOP TEST"));

            Assert.Equal("FORMAT_NO_SUPPORT", TestType.importReportByString(sNoMarker));
            Assert.Equal("FORMAT_NO_SUPPORT", TestType.importReportByString(sUnknownType));
            Assert.Equal("FORMAT_NO_SUPPORT", TestType.importReportByString(Path.Combine(Path.GetTempPath(), "no-such-report.html")));
            Assert.False(File.Exists(StoredPath(battery)));
        }

        [Fact]
        public void ImportIntoAFullReportFailsAndLeavesItUnchanged()
        {
            string sSaved = Path.Combine(Path.GetTempPath(), "battery-report-full.html");
            // The saved file holds A, which is not stored yet, so importing it would add a third
            // row to the two stored ones.
            File.WriteAllText(sSaved, Page(battery, BATTERY_A));
            battery.saveReportToFile(Page(battery, BATTERY_B, BATTERY_C));
            string sStored = File.ReadAllText(StoredPath(battery));
            int iLimit = Constance.DATA_LIMIT_NUMBER;
            // The limit is static, so it is restored in finally even when the assertion fails.
            Constance.DATA_LIMIT_NUMBER = 2;
            try
            {
                Assert.Equal("KNOW_ERROR", TestType.importReportByString(sSaved));
            }
            finally
            {
                Constance.DATA_LIMIT_NUMBER = iLimit;
            }
            // A failed import must leave the stored file byte for byte as it was.
            Assert.Equal(sStored, File.ReadAllText(StoredPath(battery)));
        }

        [Fact]
        public void DeleteRenumbersTheRestAndRemovesAnEmptiedReport()
        {
            // As in the import test, A is 0003 and gets the note, B is 0002 and C is 0001.
            battery.saveReportToFile(Page(battery, BATTERY_C, BATTERY_B, BATTERY_A));
            Assert.True(battery.editDataByArray("0003", "cost $1"));

            // Removing B renumbers A from 0003 to 0002, C stays 0001, and the note moves with A.
            battery.deleteDataByArray(new[] { "0002" });
            Assert.Equal(new[] { "0002 VINA", "0001 VINC" }, StoredRows(battery));
            Assert.Matches("<tr id=\"0002\">[^\\n]*?value=\"cost \\$1\"", battery.getReportHTML());

            battery.deleteDataByArray(new[] { "0002", "0001" });
            Assert.False(File.Exists(StoredPath(battery)));
        }

        [Fact]
        public void EditSetsTheNoteOfThatRow()
        {
            battery.saveReportToFile(Page(battery, BATTERY_B, BATTERY_A));

            // With B at 0001 and A at 0002, the edit of 0001 changes B. There is no row 0009, so
            // that edit returns false.
            Assert.True(battery.editDataByArray("0001", "checked"));
            Assert.False(battery.editDataByArray("0009", "checked"));

            string sStored = battery.getReportHTML();
            Assert.Matches("<tr id=\"0001\">[^\\n]*?value=\"checked\"[^\\n]*?VINB", sStored);
            Assert.Matches("<tr id=\"0002\">[^\\n]*?value=\"\"[^\\n]*?VINA", sStored);
        }

        [Fact]
        public void ConversionRules()
        {
            // -3 °C gives -3 × 9 / 5 + 32 = 26.6 °F. In this line SET_CCA keeps the leading zero
            // while TESTED_CCA loses it, "low" is capitalised, and the codes here give "N/A" for
            // the three state columns.
            string sBattery = battery.ConvertRawData("1,9,12.65,2,4,0550,0530,low,9,1,2,96,88,-3,2026/12/01 10:20:30,VINA");
            Assert.Equal("-3°C / 26.6°F", Cell(sBattery, "TEMP"));
            Assert.Equal("JIS", Cell(sBattery, "CCA_RATING"));
            Assert.Equal("0550", Cell(sBattery, "SET_CCA"));
            Assert.Equal("530", Cell(sBattery, "TESTED_CCA"));
            Assert.Equal("Low", Cell(sBattery, "IR"));
            Assert.Equal("N/A", Cell(sBattery, "BATTERY_TYPE"));
            Assert.Equal("N/A", Cell(sBattery, "TEST_RESULT"));
            Assert.Equal("N/A", Cell(sBattery, "BATTERY_CHARGED"));
            Assert.Equal("Above 0°C", Cell(battery.ConvertRawData("1,0,12.65,2,0,0550,530,4.52,1,1,1,96,88,>0,2026/12/01 10:20:30,V"), "TEMP"));
            // With these codes, the same "0550" comes out as "550", so SET_CCA is not always kept
            // as sent.
            Assert.Equal("550", Cell(battery.ConvertRawData("1,0,12.65,2,0,0550,530,4.52,1,1,1,96,88,<0,2026/12/01 10:20:30,V"), "SET_CCA"));
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes dates with dots, so this checks that the date cell keeps the device's
            // slash format whatever the current culture is.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("2026/12/01 10:20:30", Cell(battery.ConvertRawData("1,0,12.65,2,0,0550,530,4.52,1,1,1,96,88,25,2026/12/01 10:20:30,V"), "DATE_TIME"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // The "--.--" reading gives the "No Reading" state and "--.--V" for the three
            // voltages, and 1500 is shown as "1.5(s)".
            string sSystem = TestType.systemTestFor2400.ConvertRawData("2,3,0,9.80,1500,2,--.--,1,0.20,2,0,0,2026/12/01 10:20:30,VINS");
            Assert.Equal("No Reading", Cell(sSystem, "CRANKING_VOLTAGE_State"));
            Assert.Equal("--.--V", Cell(sSystem, "CRANKING_VOLTAGE"));
            Assert.Equal("1.5(s)", Cell(sSystem, "CRANKING_TIME"));
            Assert.Equal("--.--V", Cell(sSystem, "LOAD_OFF_VOLTAGE"));
            Assert.Equal("--.--V", Cell(sSystem, "LOAD_ON_VOLTAGE"));
            Assert.Equal("0.20V", Cell(sSystem, "RIPPLE_VOLTAGE"));
            Assert.Equal("24V", Cell(sSystem, "SYSTEM_VOLTAGE_CHANNEL"));

            TestType pack = TestType.packTestFor2400;
            // ">1000" becomes "Over 1000", "---" passes through, and "<0" becomes "Below 0°C".
            string sPack = pack.ConvertRawData("4,2,2,0,0,600,1,VINP,>1000,0,---,---,---,7,1,---,---,<0,2026/12/01 10:20:30");
            Assert.Equal("24V", Cell(sPack, "SYSTEM_VOLTAGE_CHANNEL"));
            Assert.Equal("Over 1000", Cell(sPack, "CABLE_RESISTANCE"));
            Assert.Equal("---", Cell(sPack, "PACK_TESTED_VOLT"));
            Assert.Equal("---", Cell(sPack, "PACK_TEST_CCA"));
            Assert.Equal("---", Cell(sPack, "PACK_SOH"));
            Assert.Equal("N/A", Cell(sPack, "PACK_TEST_RESULT"));
            Assert.Equal("Below 0°C", Cell(sPack, "PACK_TEMP"));
            // The same pack header with a battery reading: 30 °C gives 30 × 9 / 5 + 32 = 86 °F.
            string sPackBattery = pack.ConvertRawData("4,2,2,0,0,600,1,VINP,12,1,12.50,540,4.80,1,1,95,90,30,2026/12/01 10:20:30");
            Assert.Equal("12V", Cell(sPackBattery, "SYSTEM_VOLTAGE_CHANNEL"));
            Assert.Equal("1/2", Cell(sPackBattery, "PACK_INFO"));
            Assert.Equal("12.50V", Cell(sPackBattery, "PACK_TESTED_VOLT"));
            Assert.Equal("30°C / 86°F", Cell(sPackBattery, "PACK_TEMP"));
        }
    }
}
