/*
 * Builds and reads a one-byte hibernate message with command 0x27, holding State. When sending in
 * non-raw mode, GetBytes packs State as the only data byte and passes it to DoGetBytes.
 * ProcessResponse copies the first data byte back into State once the base check passes. As a
 * setting, it never reports a change. NewValue is a single hibernate entry, OldValue is empty, and
 * ClearChanges has nothing to reset.
 */
using System.Collections.Generic;
using ComplianceInterfaces;
using Language.ResX;
using ComplianceDebug;

namespace CommonComms
{
    public class HibernateState : SendableCommsMessage, ISettingChanged
    {
        public HibernateState()
        {
			Command = 0x27;
			Length = 1;										// State variable							
        }

        public static class HibernateStates
        {
            /// <summary>
            /// This is the only named state. GetBytes sends whatever State holds, so State should
            /// be set before sending.
            /// </summary>
            public const byte INVOKE = 1;
        }

        public byte State { get; set; }

        public List<string> NewValue
        {
            get
            {
                return new List<string> { AppResources.Hibernate };
            }
        }

		public List<string> OldValue
        {
            get
            {
                return new List<string>();
            }
        }

        public string SettingUID
        {
            get
            {
                return "HibernateState";
            }
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Only the first byte is read, so Data must hold at least one byte after base
                // processing.
                State = Data[0];
                Log.Debug("Tapped HibernateState: " + State.ToString());
                return true;
            }
            return false;
        }

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                Data = new byte[1];
                Length = 1;

                Data[0] = State;

                return DoGetBytes(route, Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        /// <summary>
        /// Called to see if this setting has changed (i.e., it needs to be written to the xml file).
        /// </summary>
        public bool HasSettingChanged(IDevice device)
        {
            // Because this returns false, device.AddChange is never called for this message.
            return false;
        }

        public void ClearChanges()
        {
        }
    }
}
