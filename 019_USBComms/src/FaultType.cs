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
		/// The next two are communication faults: a timeout and a lost link.
		/// </summary>
		commstimeout,
		commsgone,
		/// <summary>
		/// Any other fault the unit reports in its fault bits.
		/// </summary>
		generic
    }
}
