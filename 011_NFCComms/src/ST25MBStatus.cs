/*
 * Holds six settable status flags and renders them as a short text summary.
 */
namespace NFCComms
{
    public class ST25MBStatus
    {
        public ST25MBStatus() { }
        public bool MBEnabled { get; set; }
        public bool NoTag { get; set; }
        public bool HasHostPutMsg { get; set; }
        public bool HasHostMissMsg { get; set; }
        public bool HasRFMissMsg { get; set; }
        public bool HasRFPutMsg { get; set; }

        public override string ToString()
        {
            // NoTag is left out, and the first part has no separator, so MBEnabled with
            // HasRFPutMsg gives "MB EnabledRFPut,".
            return (MBEnabled ? "MB Enabled" : "MB Disabled") + (HasHostPutMsg ? "HostPut," : "") + (HasHostMissMsg ? "HostMiss," : "") + (HasRFPutMsg ? "RFPut," : "") + (HasRFMissMsg ? "RFMiss," : "");
        }
    }
}
