namespace USBComms
{
    /// <summary>
    /// Command numbers of the dock's own messages. The valve (48) and upgrade (103 to 105) messages
    /// carry theirs as literals; the dock also answers the shared serial number (0x01), device type
    /// (0x07) and version (0x09) messages. The other numbers are not in the code, so these are
    /// chosen beside the valve command.
    /// </summary>
    public static class CommandNumber
    {
        public const byte LID = 0x31;
        public const byte SENSORS = 0x32;
        public const byte FLOWSENSORS = 0x33;
        public const byte PUMP_SPEED = 0x34;
        public const byte GET_BOTTLEPRESSURES = 0x35;
        public const byte BOTTLE_LEDS = 0x36;
        public const byte NFC_SELECT = 0x37;
        public const byte POWER = 0x38;
        public const byte GETSYSTEMSTATE = 0x39;
        public const byte ALARM_TEST = 0x3A;
        public const byte ALARM_TEST_END = 0x3B;
        public const byte RESET = 0x3C;
        public const byte MSG_ERROR = 0xFF;
    }
}
