namespace BatteryTester_BT1100hd.DeviceCommand
{
    public class BootloaderCommand
    {
        /// <summary>
        /// Reports the firmware update's progress in percent.
        /// </summary>
        public delegate void didChangeToBootloaderModeProgress(int iPercent);
    }
}
