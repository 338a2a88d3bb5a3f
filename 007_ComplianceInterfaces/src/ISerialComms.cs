/*
 * Serial link contract: Arrived and Departed events, flush, open state, async byte send, and
 * received bytes delivered through CommBytesReceived.
 */
using System.Threading.Tasks;

namespace ComplianceInterfaces
{
    public delegate void HandleSerialEvent();
    public delegate void CommBytesReceivedHandler(byte[] b);

    public interface ISerialComms
    {
        event HandleSerialEvent Arrived;
        event HandleSerialEvent Departed;
        void Flush();
        bool IsOpen { get; set; }
        Task<bool> Send(byte[] b);
        event CommBytesReceivedHandler CommBytesReceived;
    }
}
