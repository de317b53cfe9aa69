/*
 * Runs the job named by the first argument and returns 0 when it succeeds and 1 otherwise,
 * printing the usage for an unknown verb or a wrong argument count. Download, erase and update run
 * detect first and stop there when no tester is found. Import, delete and edit work on TestType's
 * reports without a tester. Download blocks on a ManualResetEvent that the first of Command's
 * ending events sets.
 */
using BatteryTester_BT1100hd.DeviceCommand;
using BatteryTester_BT1100hd.DeviceDataConverter;
using System;
using System.Linq;
using System.Threading;

namespace BatteryTester_BT1100hd
{
    /// <summary>
    /// Runs one job a call and prints what came back. Run it from the build output folder:
    /// TestType reads its templates under the current directory.
    /// </summary>
    class Program
    {
        const string USAGE = "usage: BatteryTester_BT1100hd.exe detect | download | erase | update <firmware.bin> | import <report file> | delete <type> <id>... | edit <type> <id> <text>";

        static int Main(string[] args)
        {
            // With no arguments the verb is empty, matches no case and ends in the usage.
            string verb = args.Length > 0 ? args[0] : "";
            Command command = new Command();
            switch (verb)
            {
                case "detect":
                    return detect(command) ? 0 : 1;
                case "download":
                    return detect(command) && download(command) ? 0 : 1;
                case "erase":
                    if (!detect(command))
                        return 1;
                    bool bErased = command.doEraseDeviceData();
                    Console.WriteLine(bErased ? "The tester's records are erased." : "The erase failed.");
                    return bErased ? 0 : 1;
                case "update":
                    // Each break leaves the switch for the usage and exit code 1.
                    if (args.Length != 2)
                        break;
                    return detect(command) && update(command, args[1]) ? 0 : 1;
                case "import":
                    if (args.Length != 2)
                        break;
                    // Subscribed before the import starts so its progress prints; only the exact
                    // result SUCCEED counts as success.
                    TestType.didProcessImportData += printProgress;
                    string sResult = TestType.importReportByString(args[1]);
                    Console.WriteLine(sResult);
                    return sResult == "SUCCEED" ? 0 : 1;
                case "delete":
                    if (args.Length < 3)
                        break;
                    // args[1] must parse as an integer key of dicRepresentTypeFor2400, and each
                    // later argument is an id; the exit code is 0 whatever is printed.
                    Console.WriteLine(TestType.dicRepresentTypeFor2400[Int32.Parse(args[1])].deleteDataByArray(args.Skip(2).ToArray()));
                    return 0;
                case "edit":
                    if (args.Length != 4)
                        break;
                    bool bEdited = TestType.dicRepresentTypeFor2400[Int32.Parse(args[1])].editDataByArray(args[2], args[3]);
                    Console.WriteLine(bEdited);
                    return bEdited ? 0 : 1;
            }
            Console.WriteLine(USAGE);
            return 1;
        }

        static bool detect(Command command)
        {
            if (!command.isDeviceAvailable())
            {
                Console.WriteLine("No tester was found.");
                return false;
            }
            // isDeviceAvailable sets the type, port name and firmware version printed here.
            Console.WriteLine("Tester: " + command.devicetype + ", port " + Command.sComPortName + ", firmware " + Constance.currentFirmwareVersion);
            return true;
        }

        // The results arrive through the events, on the serial event thread; the first one ends
        // the job.
        static bool download(Command command)
        {
            ManualResetEvent done = new ManualResetEvent(false);
            bool bSaved = false;
            void end(string sMessage, bool bOk)
            {
                // WaitOne(0) tests the event without blocking, so any ending event after the first
                // is ignored and cannot change bSaved.
                if (done.WaitOne(0)) return;
                bSaved = bOk;
                Console.WriteLine(sMessage);
                done.Set();
            }
            // All handlers are attached before getDeviceTestData starts, so no event can arrive
            // before its handler.
            command.didReceivedProgressDate += printProgress;
            command.didEndReceivedDate += (bStatus) => end("The test records are saved.", bStatus);
            command.didEmptyReceivedDate += () => end("The tester holds no records.", false);
            command.didErrorReceivedDate += () => end("The download failed.", false);
            command.getDeviceTestData();
            // There is no timeout: the wait lasts until an ending event calls end.
            done.WaitOne();
            return bSaved;
        }

        // The progress of download, update and import, one percent a line.
        static void printProgress(int iPercent)
        {
            Console.WriteLine(iPercent + "%");
        }

        static bool update(Command command, string sFirmwarePath)
        {
            try
            {
                // The switch to bootloader mode comes before the image is written; an exception
                // from either call becomes the printed message and exit code 1.
                command.doBootLoader();
                command.RewriteFlash(printProgress, 0, sFirmwarePath);
                Console.WriteLine("The firmware is updated.");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
