namespace BLEComms
{
    /// <summary>
    /// Error codes of the detector's error reply (CommsMessageError.Error) that the BLE screens
    /// act on.
    /// </summary>
    public static class ErrorCode
    {
        /// <summary>
        /// The frame's PIN is not the detector's BLE PIN (CommsMessageError: InvalidPIN).
        /// </summary>
        public const int BleBleakPair = 5;
    }
}
