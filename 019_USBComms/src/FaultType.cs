namespace USBComms
{
    /// <summary>
    /// Kinds of fault reported for the device.
    /// </summary>
    public enum FaultType
    {
        pumpblocked,
        valve,
        pumpfault,
		/// <summary>
		/// The last two are communication faults: a timeout and a lost link.
		/// </summary>
		commstimeout,
		commsgone
    }
}
