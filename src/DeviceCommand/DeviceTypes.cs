namespace BatteryTester_BT1100hd.DeviceCommand
{
    /// <summary>
    /// What detection found: nothing yet, a tester in bootloader mode only, or a tester that
    /// answered the handshake and can be read and written.
    /// </summary>
    public enum DEVICE_TYPE
    {
        INIT,
        BOOTLOAD_ONLY,
        READWRITE
    }

    /// <summary>
    /// The command whose reply the serial handler is waiting for.
    /// </summary>
    public enum COMMAND_TYPE
    {
        COMMAND_TYPE_INIT,
        COMMAND_TYPE_GET_STATUS,
        COMMAND_TYPE_GET_DATA,
        COMMAND_TYPE_ERASE_DATA
    }
}
