using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BatteryTester_BT1100hd.DeviceCommand;
using BatteryTester_BT1100hd.DeviceDataConverter;
using TesterStandIn;
using Xunit;

namespace BatteryTester_BT1100hd.Tests
{
    /// <summary>
    /// The tester jobs through Command, against the tester stand-in started in-process with its
    /// own Plug and Play list.
    /// </summary>
    public class DeviceTests : IDisposable
    {
        const string BATTERY = "1,0,12.65,2,0,550,530,4.52,1,1,1,96,88,25,2026/12/01 10:20:30,VINB";
        const string SYSTEM = "2,2,2,9.80,1500,3,15.10,1,0.20,0,0,1,2026/12/01 10:30:00,VINS";
        const string IN_VEHICLE = "3,0,12.55,2,0,650,610,4.10,1,1,1,94,85,22,2026/12/01 10:40:00,2,10.10,1300,2,14.10,2,0.10,2,13.80,0,2026/12/01 10:42:30,VINI";
        const string PACK = "4,2,3,0,0,600,1,VINP,12,0,25.10,1180,3.20,1,1,95,90,24,2026/12/01 11:00:00,1,12.55,590,3.30,1,1,95,91,24,2026/12/01 11:00:00,2,12.50,580,3.10,1,1,95,89,24,2026/12/01 11:00:00";
        const string TRUCK = "5,1,2,0,0,800,1,VINT,0,12.60,780,3.40,1,1,97,92,20,2026/12/01 13:00:00,1,12.50,760,3.50,1,1,96,90,20,2026/12/01 13:00:00";

        Tester tester;

        public DeviceTests()
        {
            // A fresh file for each test keeps one test's Plug and Play list from another.
            Environment.SetEnvironmentVariable("PNP_ENTITY_LIST", Path.Combine(Path.GetTempPath(), "pnp-entities-" + Guid.NewGuid() + ".txt"));
            // sComPortName is static and outlives a test, so it is reset for detection to start
            // from the list.
            Command.sComPortName = null;
            ReportTests.ClearStored();
        }

        public void Dispose()
        {
            if (tester != null)
                tester.Stop();
        }

        Tester StartTester(string identification, params string[] records)
        {
            tester = new Tester(records, identification);
            tester.Start();
            return tester;
        }

        // Downloads as the program does and names the first event that ends it.
        static string Download(Command command, List<int> progress)
        {
            string sEnd = null;
            ManualResetEvent done = new ManualResetEvent(false);
            command.didReceivedProgressDate += (iPercent) => progress.Add(iPercent);
            // sEnd ?? keeps the name of the first ending event; the 20 s wait outlasts Command's
            // 10 s silence timeout, so a timed-out download still gives error.
            command.didEndReceivedDate += (bStatus) => { sEnd = sEnd ?? "end " + bStatus; done.Set(); };
            command.didEmptyReceivedDate += () => { sEnd = sEnd ?? "empty"; done.Set(); };
            command.didErrorReceivedDate += () => { sEnd = sEnd ?? "error"; done.Set(); };
            command.getDeviceTestData();
            Assert.True(done.WaitOne(20000));
            return sEnd;
        }

        [Fact]
        public void DetectFindsTheTesterByItsHandshakeOrInBootloaderMode()
        {
            // Cleared so that the V1.00 assertion proves detection took the version from the
            // identification's text after '_'.
            Constance.currentFirmwareVersion = "";
            StartTester(Tester.DEFAULT_IDENTIFICATION);
            Command command = new Command();
            Assert.True(command.isDeviceAvailable());
            Assert.Equal(DEVICE_TYPE.READWRITE, command.devicetype);
            Assert.Equal("COM" + tester.Port, Command.sComPortName);
            Assert.Equal("V1.00", Constance.currentFirmwareVersion);
            tester.Stop();

            Command.sComPortName = null;
            // Only the tenth character differs from the default. The last 12 characters of the
            // product code, SN0000000001, are still the Plug and Play serial, so the entry is
            // found and it is the handshake that fails, leaving the type INIT.
            StartTester("BT1100HD1122390130253409A1SN0000000001_V1.00");
            Assert.False(command.isDeviceAvailable());
            Assert.Equal(DEVICE_TYPE.INIT, command.devicetype);
            tester.Stop();
            // Nulled so that Dispose does not stop this tester a second time.
            tester = null;

            File.WriteAllText(Environment.GetEnvironmentVariable("PNP_ENTITY_LIST"), "USB\\VID_4353&PID_05C1\\SN0000000001|USB Serial Device (COM9)\n");
            Assert.True(command.isDeviceAvailable());
            Assert.Equal(DEVICE_TYPE.BOOTLOAD_ONLY, command.devicetype);
        }

        [Fact]
        public void DownloadSavesTheRecordsOfAllFiveTypes()
        {
            StartTester(Tester.DEFAULT_IDENTIFICATION, BATTERY, SYSTEM, IN_VEHICLE, PACK, TRUCK);
            Command command = new Command();
            Assert.True(command.isDeviceAvailable());
            List<int> progress = new List<int>();

            Assert.Equal("end True", Download(command, progress));

            Assert.NotEmpty(progress);
            string sBattery = TestType.batteryTestFor2400.getReportHTML();
            // The third field, 12.65, shows as 12.65V and the seventh, 530, as the tested CCA. A
            // temperature of 25 shows as 25°C / 77°F, since 25 × 9 / 5 + 32 = 77.
            Assert.Equal(new[] { "12.65V" }, ReportTests.Cells(sBattery, "TESTED_VOLT"));
            Assert.Equal(new[] { "530" }, ReportTests.Cells(sBattery, "TESTED_CCA"));
            Assert.Equal(new[] { "25°C / 77°F" }, ReportTests.Cells(sBattery, "TEMP"));
            Assert.Equal(new[] { "2026/12/01 10:20:30" }, ReportTests.Cells(sBattery, "DATE_TIME"));
            string sSystem = TestType.systemTestFor2400.getReportHTML();
            Assert.Equal(new[] { "Normal" }, ReportTests.Cells(sSystem, "CRANKING_VOLTAGE_State"));
            Assert.Equal(new[] { "High" }, ReportTests.Cells(sSystem, "LOAD_OFF_VOLTAGE_State"));
            Assert.Equal(new[] { "Low" }, ReportTests.Cells(sSystem, "RIPPLE_VOLTAGE_State"));
            Assert.Equal(new[] { "--.--V" }, ReportTests.Cells(sSystem, "LOAD_ON_VOLTAGE"));
            Assert.Equal(new[] { "0001 VINI" }, ReportTests.StoredRows(TestType.inVehicleTestFor2400));
            string sPack = TestType.packTestFor2400.getReportHTML();
            // Pack rows come in reverse record order with the pack line last: battery 2 (12.50V,
            // 2/2), battery 1 (12.55V, 1/2), then the total 25.10V for 2 batteries. The truck rows
            // follow the same order, 760 before 780.
            Assert.Equal(new[] { "2/2", "1/2", "2" }, ReportTests.Cells(sPack, "PACK_INFO"));
            Assert.Equal(new[] { "12.50V", "12.55V", "25.10V" }, ReportTests.Cells(sPack, "PACK_TESTED_VOLT"));
            string sTruck = TestType.truckTestFor2400.getReportHTML();
            Assert.Equal(new[] { "1/1", "1" }, ReportTests.Cells(sTruck, "GROUP_INFO"));
            Assert.Equal(new[] { "760", "780" }, ReportTests.Cells(sTruck, "TRUCK_TESTED_CCA"));
        }

        [Fact]
        public void DownloadOfARecordWithoutADigitTypeOrThatStopsMidwayFails()
        {
            // X in place of the type digit ends the download in error and stores no battery
            // report.
            StartTester(Tester.DEFAULT_IDENTIFICATION, "X" + BATTERY.Substring(1));
            Command command = new Command();
            Assert.True(command.isDeviceAvailable());

            Assert.Equal("error", Download(command, new List<int>()));
            Assert.False(File.Exists(ReportTests.StoredPath(TestType.batteryTestFor2400)));
            tester.Stop();
            Command.sComPortName = null;

            // The tester is unplugged once the first progress is shown: the download ends in an
            // error after Command's 10 s without new text.
            StartTester(Tester.DEFAULT_IDENTIFICATION, BATTERY, SYSTEM, IN_VEHICLE);
            command = new Command();
            Assert.True(command.isDeviceAvailable());
            command.didReceivedProgressDate += (iPercent) => tester.Stop();
            Assert.Equal("error", Download(command, new List<int>()));
        }

        [Fact]
        public void EraseLeavesTheTesterWithoutRecords()
        {
            StartTester(Tester.DEFAULT_IDENTIFICATION, BATTERY, SYSTEM);
            Command command = new Command();
            Assert.True(command.isDeviceAvailable());

            Assert.True(command.doEraseDeviceData());

            Assert.Equal("empty", Download(command, new List<int>()));

            // A port that takes the command and never answers: the erase fails after 10 s.
            TcpListener silentPort = new TcpListener(IPAddress.Loopback, 0);
            silentPort.Start();
            // Nothing accepts from this listener, yet a loopback connect still succeeds through
            // its backlog, so the command is written and no answer comes; the task bounds the wait
            // at 20 s.
            Command.sComPortName = "COM" + ((IPEndPoint)silentPort.LocalEndpoint).Port;
            Task<bool> erase = Task.Run(() => command.doEraseDeviceData());
            Assert.True(erase.Wait(20000));
            Assert.False(erase.Result);
            silentPort.Stop();
        }

        [Fact]
        public void FirmwareUpdateSendsTheImageInSectorsWithItsChecksum()
        {
            string sFirmware = Path.Combine(Path.GetTempPath(), "firmware-5000.bin");
            byte[] image = new byte[5000];
            // A fixed seed gives the same 5000 bytes on every run.
            new Random(1100).NextBytes(image);
            File.WriteAllBytes(sFirmware, image);
            StartTester(Tester.DEFAULT_IDENTIFICATION);
            Command command = new Command();
            Assert.True(command.isDeviceAvailable());
            List<int> progress = new List<int>();

            command.doBootLoader();
            command.RewriteFlash((iPercent) => progress.Add(iPercent), 0, sFirmware);

            Assert.Equal(new[] { 2, 2, 51 }, progress);
            Assert.Equal(8192, tester.FlashBytesReceived);
            Assert.True(tester.FlashChecksumMatched);
        }
    }
}
