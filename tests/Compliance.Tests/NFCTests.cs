/*
 * Tests ST25 on its own against a DetectorTag, or against a wrapper that alters the tag's replies,
 * presented through the adapter in reader mode. Each test queues messages with Transcieve or calls
 * the NDEF or abort methods, then enters the tag and checks what TranscieveMessageResponse
 * reported. The constructor adds one handler that appends each report to _responses under a lock,
 * and Responses waits until a given number have arrived, so assertions read the reports in arrival
 * order. Each test has its own instance, and Dispose stops the scan and takes the tag out of the
 * field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Nfc;
using CommonComms;
using Compliance.Droid;
using ComplianceInterfaces;
using GasDetector;
using Xunit;

namespace Compliance.Tests
{
    /// <summary>
    /// ST25's jobs against the detector stand-in, reached as MainActivity reaches it: the adapter
    /// in reader mode hands each tag through TagDiscovery to ST25.
    /// </summary>
    public class NFCTests : IDisposable
    {
        static readonly NfcAdapter Adapter = ((NfcManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.NfcService)).DefaultAdapter;

        /// <summary>A bad radio link: the last byte of each mailbox read comes back turned.</summary>
        class NoisyTag : ITagDevice
        {
            /// <summary>
            /// The real tag device. Every call is passed on to it, and only Transceive may alter
            /// the reply.
            /// </summary>
            readonly ITagDevice _tag;
            public NoisyTag(ITagDevice tag) { _tag = tag; }
            public void Connect(string tech) => _tag.Connect(tech);
            public NdefMessage ReadNdef() => _tag.ReadNdef();
            public void WriteNdef(NdefMessage message) => _tag.WriteNdef(message);

            public virtual byte[] Transceive(string tech, byte[] data)
            {
                var reply = _tag.Transceive(tech, data);
                // data[1] is the command byte of the request. Only 0xAC, the mailbox read, is
                // altered.
                if (data[1] == 0xAC)
                    reply[reply.Length - 1] ^= 0xFF;
                return reply;
            }
        }

        /// <summary>A tag that refuses every mailbox write with an error reply.</summary>
        class RefusingTag : NoisyTag
        {
            public RefusingTag(ITagDevice tag) : base(tag) { }
            /// <summary>
            /// A mailbox write (0xAA) gets a two-byte reply whose first byte has the ISO 15693
            /// error flag set. Every other command goes through NoisyTag, so reads are still
            /// turned.
            /// </summary>
            public override byte[] Transceive(string tech, byte[] data) => data[1] == 0xAA ? new byte[] { 0x01, 0x0F } : base.Transceive(tech, data);
        }

        readonly ST25 _st25 = new ST25(Adapter);
        /// <summary>
        /// Detector.Load reads pdmpro.json from the test output's data folder.
        /// </summary>
        readonly DetectorTag _tag = new DetectorTag(Detector.Load(Path.Combine(AppContext.BaseDirectory, "data", "pdmpro.json")));
        readonly List<(object response, string error)> _responses = new List<(object, string)>();

        public NFCTests()
        {
            Adapter.EnableReaderMode(null, new NFCCallback(_st25), NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, null);
            // Responses are raised off the test thread, so the list is locked both here and in
            // Responses.
            _st25.TranscieveMessageResponse += (response, error) => { lock (_responses) _responses.Add((response, error)); };
        }

        public void Dispose()
        {
            _st25.StopScan();
            _tag.Leave(Adapter);
        }

        /// <summary>
        /// True once at least count reports have arrived, waiting up to seconds.
        /// </summary>
        bool Responses(int count, int seconds = 10) => SpinWait.SpinUntil(() => { lock (_responses) return _responses.Count >= count; }, seconds * 1000);

        [Fact]
        public void MessageBatchGetsEachReplyParsed()
        {
            var user = new UserID { Sending = true, Setting = "ALICE" };
            var snapshot = new Snapshot0();
            var sensors = new SensorSnapshot { SensorPair = 0 };
            // Adding a follow-up from the response handler makes the batch grow from two messages
            // to three while it runs.
            snapshot.MessageResponse += m => m.FollowUpMessages.Add(sensors);
            var progress = new List<double>();
            _st25.ProgressUpdate += (value, text) => progress.Add(value);

            _st25.Transcieve(new List<ICommsMessage> { user, snapshot }, false);
            _tag.Enter(Adapter);

            Assert.True(Responses(1));
            Assert.Equal("", _responses[0].error);
            Assert.Equal(2, snapshot.DeviceType.Device);
            Assert.Equal("50200042", snapshot.SerialNumber.Setting);
            Assert.Equal("ALICE", snapshot.UserID.Setting);
            // The detector's clock reads about 300 s behind the phone. ±5 s allows for the time
            // the exchange takes.
            Assert.InRange((snapshot.RTC.DateTime - DateTime.Now).TotalSeconds, -305, -295);
            Assert.Equal(new uint[] { 70, 43 }, new[] { sensors.Sensor0.SensorType, sensors.Sensor1.SensorType });
            // Progress is the number done over the current total: 1 of 2, then 2 of 3 once the
            // follow-up is added, then 3 of 3.
            Assert.Equal(new[] { 1 / 2.0, 2 / 3.0, 1.0 }, progress);
        }

        [Fact]
        public void TagArrivingAsAScanStartsIsRead()
        {
            // A slow listener holds the tag's arrival after ST25 has it and before the open scan's session does.
            var release = new ManualResetEventSlim();
            // The handler blocks for up to 5 s, holding the arrival after ST25 has the tag.
            _st25.ST25Arrived += () => release.Wait(5000);
            _st25.Transcieve(new List<ICommsMessage> { new SerialNumber() }, false);
            // The tag is entered only once the first scan is open.
            Assert.True(SpinWait.SpinUntil(() => _st25.Scanning, 5000));
            _tag.Enter(Adapter);
            Assert.True(SpinWait.SpinUntil(() => _st25.TagInfo != null, 5000));

            // The popup's scan starts while the arrival is held.
            var snapshot = new Snapshot0();
            // A second Transcieve starts while the arrival is still held. The 500 ms sleep keeps
            // it inside that window before release.
            _st25.Transcieve(new List<ICommsMessage> { snapshot }, false);
            Thread.Sleep(500);
            release.Set();

            Assert.True(Responses(1));
            Assert.Equal("", _responses[0].error);
            Assert.Equal("50200042", snapshot.SerialNumber.Setting);
        }

        [Fact]
        public void ChecksumFailureFailsTheMessage()
        {
            var version = new VersionNumbers();
            _st25.Transcieve(new List<ICommsMessage> { version, new SerialNumber() }, false);
            _tag.InField = true;
            // The same tag ID and NfcV tech, but the device is wrapped so its mailbox reads fail
            // their checksum.
            Adapter.TagEntered(new Tag(_tag.Tag.GetId(), new[] { "android.nfc.tech.NfcV" }, new NoisyTag(_tag)));

            Assert.True(Responses(1));
            // The report names the failing message, VersionNumbers, with the text MessageFail and
            // error code 100.
            Assert.Equal("MessageFail", _responses[0].error);
            Assert.Same(version, _responses[0].response);
            Assert.Equal(100, version.ErrorCode);
        }

        [Fact]
        public void RefusedWriteFailsTheExchange()
        {
            _st25.Transcieve(new List<ICommsMessage> { new SerialNumber() }, false);
            _tag.InField = true;
            // The tag refuses writes, so the very first mailbox write of the exchange fails.
            Adapter.TagEntered(new Tag(_tag.Tag.GetId(), new[] { "android.nfc.tech.NfcV" }, new RefusingTag(_tag)));

            Assert.True(Responses(1));
            Assert.NotEqual("", _responses[0].error);
        }

        [Fact]
        public void ScanTimesOutWithoutATag()
        {
            bool timedOut = false;
            _st25.ScanTimeout += () => timedOut = true;
            _st25.Transcieve(new List<ICommsMessage> { new Snapshot0() }, false);

            // No tag is ever entered, so the test waits up to 40 s for ScanTimeout and expects no
            // report at all.
            Assert.True(SpinWait.SpinUntil(() => timedOut, 40000));
            Assert.Empty(_responses);
        }

        [Fact]
        public void NdefWrittenIsReadBack()
        {
            _tag.Enter(Adapter);
            // isPresent shows that ST25 holds the tag before any NDEF call is made.
            Assert.True(SpinWait.SpinUntil(() => _st25.isPresent, 5000));

            _st25.WriteNDEF("BOTTLE 42");
            Assert.True(Responses(1));
            _st25.ReadNDEF(false);
            Assert.True(Responses(3));

            // Three reports in order: the write's NDEFDone, then the read's NDEF with the payload,
            // then the read's NDEFDone.
            Assert.Equal(new[] { "NDEFDone", "NDEF", "NDEFDone" }, _responses.Select(r => r.error));
            Assert.Equal("BOTTLE 42", Encoding.ASCII.GetString((byte[])_responses[1].response));
        }

        [Fact]
        public void NdefOnATagWithoutNdefReportsTheFailure()
        {
            _tag.InField = true;
            // The tech list names only NfcV, so the tag offers no NDEF tech.
            Adapter.TagEntered(new Tag(_tag.Tag.GetId(), new[] { "android.nfc.tech.NfcV" }, _tag));
            Assert.True(SpinWait.SpinUntil(() => _st25.isPresent, 5000));

            _st25.WriteNDEF("BOTTLE 42");
            Assert.True(Responses(1));
            _st25.ReadNDEF(false);
            Assert.True(Responses(3));

            // The write reports something other than NDEFDone, yet the read still ends with
            // NDEFDone.
            Assert.NotEqual("NDEFDone", _responses[0].error);
            Assert.Equal("NDEFDone", _responses[2].error);
        }

        [Fact]
        public void AbortWaitsForForceWhileLocked()
        {
            int departed = 0;
            _st25.ST25Departed += () => departed++;
            _tag.Enter(Adapter);
            Assert.True(SpinWait.SpinUntil(() => _st25.isPresent, 5000));

            // With LockAbort set, a plain Abort keeps the tag present. Only Abort(true) drops it,
            // raising ST25Departed exactly once.
            _st25.LockAbort = true;
            _st25.Abort();
            Assert.True(_st25.isPresent);
            _st25.Abort(true);
            Assert.False(_st25.isPresent);
            Assert.Equal(1, departed);
        }
    }
}
