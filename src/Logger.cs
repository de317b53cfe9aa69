using System;
using System.IO;

namespace BatteryTester_BT1100hd
{
    /// <summary>
    /// Appends time-stamped lines to the log file named by
    /// Constance.BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME. The serial event thread logs too, so every
    /// write holds one lock.
    /// </summary>
    public static class Logger
    {
        private static readonly object writeLock = new object();

        public static void e(string sMessage)
        {
            write("ERROR", sMessage);
        }

        public static void i(string sMessage)
        {
            write("INFO", sMessage);
        }

        public static void i(string sFormat, params object[] args)
        {
            write("INFO", String.Format(sFormat, args));
        }

        private static void write(string sLevel, string sMessage)
        {
            string sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + sLevel + "] " + sMessage + Environment.NewLine;
            lock (writeLock)
            {
                File.AppendAllText(Constance.BATTERYTESTER_SYSTEM_LOGGER_FILE_NAME, sLine);
            }
        }
    }
}
