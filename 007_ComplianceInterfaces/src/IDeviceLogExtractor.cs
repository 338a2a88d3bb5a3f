/*
 * Downloads logged sessions from a device, either through an IDeviceCommunicator or starting from
 * a base ICommsMessage, over BLE or the dock. Session lists and log downloads come back as
 * IObservable progress streams, so callers subscribe to receive each ISessionProgress or
 * ILogProgress; Stop ends extraction, and the capability flags say which transports and deletions
 * are possible.
 */
using System;
using System.Collections.Generic;

namespace ComplianceInterfaces
{
    public interface IDeviceLogExtractor
    {
        IObservable<ISessionProgress> ExtractSessions(IDeviceCommunicator communicator, UpgradeMethods method);
        void Stop();
        bool AvailableViaBLE { get; }
        bool AvailableViaDock { get; }
        bool CanDeleteSessions { get; }
        bool CanDeleteAll { get; }
        IObservable<ILogProgress> ExtractLogSession(IDevice device, IDeviceCommunicator communicator, UpgradeMethods method, ILogSession session);
        void DeleteSession(IDevice device, IDeviceCommunicator communicator, ILogSession session);

        IObservable<ISessionProgress> ExtractSessions(ICommsMessage basemessage, UpgradeMethods method);
        void DeleteSession(IDevice device, ICommsMessage basemessage, ILogSession session);
        IObservable<ILogProgress> ExtractLogSession(IDevice device, ICommsMessage basemessage, UpgradeMethods method, List<ILogSession> sessions, ICommsMessage snapshot0);
        void DeleteAllLogs(IDevice device, IDeviceCommunicator communicator);
        void DeleteAllLogs(IDevice device, ICommsMessage basemessage);
    }
}
