using ComplianceInterfaces;
using System.Collections.Generic;

// This interface is for hardware communication. The hardware cannot HAVE a protocol, since the communication is NOT symetrical.
// For example, the ST25 IC uses the NDEF standard format to send strings to it so that it can be RF readable. However, writes 
// on RF part do not go through this format. That's why Transcieve takes 'byte[]' as parameters.

namespace NFCComms
{
    public delegate void HandleProgressUpdate( double progress, string message );
    public delegate void HandleTranscieveResponse(byte[] resp, string error);
    public delegate void HandleTranscieveMessageResponse(object resp, string error);
    public delegate void HandleStatusUpdate(ST25MBStatus st, string error);
    public delegate void HandleST25Arrived();
    public delegate void HandleST25Departed();
    public delegate void HandleScanTimeout();
    public interface IST25Communicator
    {
        event HandleST25Arrived ST25Arrived;
        event HandleST25Departed ST25Departed;
        /// <summary>
        /// Synchronous raw exchange: bytes go out unchanged, with no record formatting.
        /// </summary>
        byte[] Transcieve(byte[] data);
        /// <summary>
        /// Batch exchange returns nothing; results arrive through TranscieveMessageResponse, one
        /// object plus an error string.
        /// </summary>
        void Transcieve(List<ICommsMessage> messages, bool noTimeout=false);
        void ReadNDEF(bool noTimeout = false);
        void WriteNDEF(string message);
        bool isAvailable { get; }
        /// <summary>
        /// Largest payload one exchange should carry; callers split longer data.
        /// </summary>
        int MaxTxSize { get; }
        bool isPresent { get; }
        ST25MBStatus ReadStatus();
        void StartScan(bool noTimeout);
        void StopScan();
        event HandleScanTimeout ScanTimeout;
        event HandleStatusUpdate StatusUpdate;
        event HandleTranscieveResponse TranscieveResponse;
        event HandleTranscieveMessageResponse TranscieveMessageResponse;
        event HandleProgressUpdate ProgressUpdate;
        /// <summary>
        /// Clears message-response subscribers so stale handlers from an earlier batch are not
        /// called again.
        /// </summary>
        void RemoveAllMessageResponseHandlers();
        void Abort(bool force = false);
        bool LockAbort {  get; set; }
    }
}
