/*
 * Checks the CommonComms message layer with no link at all. Messages are turned into bytes with
 * GetBytes, and replies are fed in through SetResponse or Factory.CreateMessage. Frame builds the
 * expected bytes, so each test states a layout as start byte 2, command, data length, data, then a
 * one-byte checksum. The change-tracking tests give settings a DispatchProxy IDevice that only
 * records AddChange and RemoveChange, so what a setting reports to its device can be checked
 * directly. CommonComms.Globals holds the PIN state that framing reads, and the first test sets it
 * before framing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using CommonComms;
using ComplianceInterfaces;
using Xunit;

namespace Compliance.Tests
{
    public class CommonCommsTests
    {
        /// <summary>An IDevice that only keeps the changes its settings report.</summary>
        public class ChangeList : DispatchProxy
        {
            public List<ISettingChanged> Changes = new List<ISettingChanged>();

            /// <summary>
            /// Dispatches on the method name alone. Any IDevice member other than the two handled
            /// throws, so a test fails if the code under test uses anything more.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                // AddChange always reports success. RemoveChange reports whether the setting was
                // in the list, so removing it twice gives false the second time.
                if (method.Name == nameof(IDevice.AddChange)) { Changes.Add((ISettingChanged)args[0]); return true; }
                if (method.Name == nameof(IDevice.RemoveChange)) return Changes.Remove((ISettingChanged)args[0]);
                throw new NotSupportedException(method.Name);
            }
        }

        /// <summary>
        /// The checksum is the sum of every byte before it, cut to its low byte. For example,
        /// Frame(42, 30, 0, 1) gives 2, 42, 3, 30, 0, 1 and then 78, since 2+42+3+30+0+1 = 78.
        /// </summary>
        static byte[] Frame(byte command, params byte[] data)
        {
            var frame = new byte[data.Length + 4];
            frame[0] = 2; frame[1] = command; frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            int cs = 0;
            for (int i = 0; i < frame.Length - 1; i++) cs += frame[i];
            frame[frame.Length - 1] = (byte)cs;
            return frame;
        }

        [Fact]
        public void GetBytes_frames_a_setting_with_checksum_and_the_channel_pin()
        {
            var bump = new BumpConfig { MaximumTime = 0x0102, Speed = 2, Sending = true };
            Globals.EnforceNFCPin = false;
            Globals.CurrentDeviceBLEPIN = 0x04030201;

            // MaximumTime 0x0102 goes low byte first as 0x02, 0x01, followed by Speed 2. Over NFC,
            // with the PIN not enforced, the frame has nothing after it.
            Assert.Equal(Frame(42, 0x02, 0x01, 2), bump.GetBytes(CommsChannel.NFC));
            byte[] ble = bump.GetBytes(CommsChannel.BLE);
            // Over BLE the PIN 0x04030201 follows the frame as 1, 2, 3, 4, low byte first, and the
            // bytes before it equal the NFC frame.
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, ble[^4..]);
            Assert.Equal(Frame(42, 0x02, 0x01, 2), ble[..^4]);
        }

        [Fact]
        public void PumpConfig_is_sent_with_its_whole_layout_and_read_back()
        {
            var pump = new PumpConfig();
            pump.CreateDefault(null, null);
            pump.SerialNumber = "PUMP123";
            pump.Sending = true;
            byte[] frame = pump.GetBytes(CommsChannel.NFC);
            // The length byte of 29 shows that every pump field is sent, not just the changed
            // ones.
            Assert.Equal(29, frame[2]);

            var read = new PumpConfig();
            // Feeding the sent frame back in as a reply restores the serial number and the default
            // pump control value from CreateDefault.
            Assert.True(read.SetResponse(frame));
            Assert.Equal("PUMP123", read.SerialNumber);
            Assert.True(read.PumpControl);
        }

        [Fact]
        public void SetResponse_parses_a_reply_and_reports_one_failure_for_a_bad_frame()
        {
            var bump = new BumpConfig();
            int responses = 0;
            var fails = new List<string>();
            bump.MessageResponse += m => responses++;
            bump.MessageFail += (m, why) => fails.Add(why);

            // Data bytes 30, 0 give MaximumTime 30 (low byte first), and the third byte gives
            // Speed 1. A good reply raises MessageResponse once.
            Assert.True(bump.SetResponse(Frame(42, 30, 0, 1)));
            Assert.Equal(30, bump.MaximumTime);
            Assert.Equal(1, bump.Speed);
            Assert.Equal(1, responses);

            byte[] bad = Frame(42, 30, 0, 1);
            // Only the checksum byte is changed, so the failure can come only from the checksum
            // test.
            bad[^1]++;
            Assert.False(bump.SetResponse(bad));
            Assert.Equal(new[] { "Checksum fail" }, fails);

            fails.Clear();
            // The length byte says 3, but only two data bytes and no checksum follow. This gives a
            // length failure, reported once, before any checksum check.
            Assert.False(bump.SetResponse(new byte[] { 2, 42, 3, 30, 0 }));
            Assert.Equal(new[] { "Length fail" }, fails);
        }

        [Fact]
        public void An_error_frame_becomes_a_message_error_with_its_text()
        {
            // An error frame (command 0xFF) carries its code first, then the command that was
            // refused. Here code 1 with 0x2A gives the unrecognised-command text naming "0x2A".
            var error = Factory.CreateMessage(Frame(0xFF, 1, 0x2A)) as CommsMessageError;
            Assert.NotNull(error);
            Assert.Equal(1, error.Error);
            Assert.Equal(string.Format(Language.ResX.AppResources.UnrecognisedCommand, "0x2A"), error.Message);
            Assert.Contains("0x2A", error.Message);

            var bump = new BumpConfig();
            string why = null;
            bump.MessageFail += (m, w) => why = w;
            // An error frame given to an ordinary message fails it with the code in the text, not
            // with a parse of its data.
            Assert.False(bump.SetResponse(Frame(0xFF, 5, 42)));
            Assert.Equal("Error response code: 5", why);
            // An error frame with no data has no code, so no message is created.
            Assert.Null(Factory.CreateMessage(new byte[] { 2, 0xFF, 0, 0 }));
        }

        [Fact]
        public void Device_timestamps_convert_both_ways()
        {
            // Device timestamps count seconds from the start of 2010, and converting back gives
            // the same number.
            uint stamp = 500_000_000;
            DateTime when = stamp.TimeStampToDateTime();
            Assert.Equal(new DateTime(2010, 1, 1).AddSeconds(500_000_000), when);
            Assert.Equal(stamp, when.ToTimeStamp());

            var rtc = new RTC();
            // The RTC reply carries the timestamp as its four BitConverter bytes, which are
            // little-endian on the usual hosts.
            Assert.True(rtc.SetResponse(Frame(8, BitConverter.GetBytes(stamp))));
            Assert.Equal(when, rtc.DateTime);
        }

        [Fact]
        public void A_setting_tracks_its_change_and_survives_an_xml_save_and_load()
        {
            // The proxy is made through the interface, so reaching its Changes list needs a cast
            // through object.
            var device = DispatchProxy.Create<IDevice, ChangeList>();
            var changes = ((ChangeList)(object)device).Changes;
            var bump = new BumpConfig();
            bump.CreateDefault(device, null);

            // After CreateDefault the baseline is 60. Moving to 90 adds the setting to the
            // device's changes once, with old and new values as text.
            bump.MaximumTime = 90;
            Assert.True(bump.HasSettingChanged(device));
            Assert.Same(bump, Assert.Single(changes));
            Assert.Contains("90", Assert.Single(bump.NewValue));
            Assert.Contains("60", Assert.Single(bump.OldValue));

            // Returning to the baseline counts as no change and takes the setting off the device's
            // list.
            bump.MaximumTime = 60;
            Assert.False(bump.HasSettingChanged(device));
            Assert.Empty(changes);

            bump.Speed = 1;
            var text = new StringWriter();
            using (var xml = XmlWriter.Create(text, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                bump.Save(xml);
            // Loading the saved XML restores the values as the new baseline, so the loaded setting
            // has no pending new value.
            BumpConfig loaded = BumpConfig.LoadMessage(text.ToString(), device);
            Assert.Equal(60, loaded.MaximumTime);
            Assert.Equal(1, loaded.Speed);
            Assert.Empty(loaded.NewValue);
        }
    

        [Fact]
        public void Turning_off_only_the_vibrator_or_the_filter_time_is_a_change_to_send()
        {
            var device = DispatchProxy.Create<IDevice, ChangeList>();
            var indicators = new Indicators();
            indicators.CreateDefault(device, null);

            // Only the vibrator field is changed, yet the whole Indicators setting becomes a
            // change to send.
            indicators.vibrator = false;
            Assert.True(indicators.HasSettingChanged(device));
            Assert.Same(indicators, Assert.Single(((ChangeList)(object)device).Changes));

            // With no CreateDefault, Sensors is set to an empty array and ClearChanges sets the
            // baseline, so the MaximumTime edit that follows is measured from there.
            var filter = new FilterConfig { Sensors = new ushort[0] };
            filter.ClearChanges();
            filter.MaximumTime = 90;
            Assert.True(filter.HasSettingChanged(device));
            Assert.Contains(filter, ((ChangeList)(object)device).Changes);
        }
    }
}
