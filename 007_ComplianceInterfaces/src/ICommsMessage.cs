/*
 * A device message that builds its bytes per transport channel (BLE, NFC or USB), takes raw
 * response bytes through SetResponse, and raises MessageResponse or MessageFail; FollowUpMessages
 * holds further messages tied to it.
 */
using System.Collections.Generic;

namespace ComplianceInterfaces
{
    public enum CommsChannel
    {
        BLE,
        NFC,
        USB,
        WEB
    }

    public delegate void HandleMessageResponse(ICommsMessage m);
    public delegate void HandleMessageFail(ICommsMessage m, string why);

    public interface ICommsMessage
    {
        byte[] GetBytes(CommsChannel route, bool no_pin);
        bool SetResponse(byte[] d);
        bool VerifyMessage();
        event HandleMessageResponse MessageResponse;
        event HandleMessageFail MessageFail;
        void RemoveAllMessageResponseHandlers();
        List<ICommsMessage> FollowUpMessages { get; set; }

        string ResponseAsString { get; }
    }
}
