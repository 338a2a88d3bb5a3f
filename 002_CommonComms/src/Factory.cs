/*
 * Turns received bytes into message objects. The generic overloads create a given message type,
 * rebuild it from a buffer slice with RecreateMessage, and decode it with ProcessResponse; the
 * message is returned whatever ProcessResponse reports. The non-generic overload checks length and
 * checksum, then chooses an error message or a generic message from the command byte at index 1.
 */
using System;


namespace CommonComms
{
    using ComplianceDebug;
    using ComplianceInterfaces;

    public class Factory
    {
        public static T CreateMessage<T>(byte[] data, int offset) where T : CommsMessage, new()
        {
            T msg = new T();
            msg.RecreateMessage(data, offset);
            msg.ProcessResponse();
            return msg;
        }

        public static T CreateMessage<T>(byte[] data, int offset, int length) where T : CommsMessage, new()
        {
            T msg = new T();
            msg.RecreateMessage(data, offset, length);
            msg.ProcessResponse();
            return msg;
        }


        public static ICommsMessage CreateMessage(Byte[] data)
        {
            // A buffer shorter than 2 bytes has no command byte at index 1, so null is returned.
            if (data.Length < 2)
                return null;
            if (!CommsMessage.VerifyCsum(data))
            {
                Log.Error($"CSUM fail on Message: {data[1]:X2}");
                return null;
            }
            CommsMessage msg = null;
            var cmd = data[1];
            Log.Debug($"Got Message: {cmd:X2}");
            // Command 0xFF marks an error response and gets the CommsMessageError type; any other
            // command gets a plain CommsMessage.
            if (cmd == 0xFF)
            {
                msg = new CommsMessageError();
            }
            else
            {
                msg = new CommsMessage();
            }
            if (msg != null)
                msg.SetResponse(data);

            return msg;
        }
    }
}
