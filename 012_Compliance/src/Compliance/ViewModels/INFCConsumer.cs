/*
 * Contract for a view model that supplies NFC messages, sets the NDEF read/write mode and receives
 * NDEF text and the close outcome.
 */
using System.Collections.Generic;
using ComplianceInterfaces;

namespace Compliance.ViewModels
{
    public interface INFCConsumer
    {
        List<ICommsMessage> PrepareNFCMessages();
        void NFCClosed(ICommsMessage failMessage);
        void NDEFMessage(string message);
        bool ReadNDEF { get;set; }
        bool WriteNDEF { get; set; }
        string NDEFToWrite { get; set; }
        bool IgnoreLid { get;set; }
    }
}
