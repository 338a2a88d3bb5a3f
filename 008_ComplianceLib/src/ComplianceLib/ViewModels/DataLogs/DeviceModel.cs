namespace ComplianceLib.ViewModels.DataLogs
{
    /// <summary>
    /// Model numbers (IDevice.DeviceModel) that the data-log screens treat apart.
    /// </summary>
    public static class DeviceModel
    {
        /// <summary>
        /// A burner model has no data log of its own. None of the detectors built here (PDMPRO,
        /// SST1, SST4) has such a model, so no model number matches it.
        /// </summary>
        public const int Burner = -1;
    }
}
