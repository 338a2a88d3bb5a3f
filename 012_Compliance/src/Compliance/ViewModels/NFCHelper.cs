/*
 * Runs one NFC exchange for a screen that implements INFCConsumer. StartNFC gets the consumer's
 * messages, skips all work when there is nothing to send, read or write, checks permissions, then
 * branches by platform. On Android a popup carries out the exchange, and its closing reports back
 * through NFCClosed; on iOS the messages go straight to the ST25 communicator on a worker thread.
 * Messages holds the list from the latest StartNFC and is shared with the popup.
 */
namespace Compliance.ViewModels
{
    using CommonComms;
    using ComplianceData;
    using ComplianceInterfaces;
    using NFCComms;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using UIBits.Controls;
    using USBComms;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    public class NFCHelper
    {
        Stopwatch _watch;

        /// <summary>
        /// Replaced on every StartNFC call; the Android popup receives this same list.
        /// </summary>
        public List<ICommsMessage> Messages { get; set; }

        INFCConsumer _consumer;
        public NFCHelper(INFCConsumer consumer)
        {
            _consumer = consumer;
        }

        public void PrepareNFCMessages()
        {
            Messages = _consumer.PrepareNFCMessages();
        }

        void NFCClosed(ICommsMessage failMessage)
        {
            _consumer.NFCClosed(failMessage);
        }

        /**
         * Init NFC Service and prepare messages to be sent to device
         * when we are connected
         */
        public async void StartNFC()
        {
            PrepareNFCMessages();
            // For example, with no messages but ReadNDEF true, the method goes on, because there
            // is still a tag read to do.
            if (Messages.Count == 0 && !_consumer.ReadNDEF && !_consumer.WriteNDEF)
            {
                // don't do anything it there is nothing to do
                return;
            }

            // check permissions
            if (!(await GetPermissions()))
            {
                AlertPopup.ShowAlert("", "Permissions prevent NFC access", 5);
                return;
            }

            // On UWP and any other platform the method stops here, with no exchange and no
            // callback.
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    StartNFCAndroid();
                    break;
                case Device.iOS:
                    StartNFCiOS();
                    break;
                case Device.UWP:
                        break;
                default:
                    break;
            }
        }

        void StartNFCAndroid()
        {
            // The handler is added before the push and removed at the first NFC popup pop, so each
            // exchange reports once; the navigation instance is process-wide, so other popups
            // closing also reach the handler.
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.Popped += Instance_Popped;
            // The popup receives the consumer's NDEF and lid settings as they are at this moment.
            var popup = new ComplianceLib.Popups.NFCPopup(true, _consumer.ReadNDEF, _consumer.WriteNDEF, _consumer.NDEFToWrite, _consumer.IgnoreLid);
            popup.NDEFMessage += Page_NDEFMessage;
            popup.Messages = Messages;
            var task = Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(popup);
        }

        void Page_NDEFMessage(string message)
        {
            _consumer.NDEFMessage(message);
        }

        void StartNFCiOS()
        {
            Task.Run(() =>
            {
                try
                {
                    // A missing service, or a tag that is not available, ends the task before the
                    // transfer starts.
                    var communicator = DependencyService.Get<IST25Communicator>();
                    if (communicator == null)
                        throw new Exception("No ST25 service");
                    if (!communicator.isAvailable)
                        throw new Exception("No Tag");

                    _watch = new Stopwatch();
                    _watch.Start();
                    communicator.Transcieve(Messages, false);
                }
                catch (Exception ex)
                {
                    Device.BeginInvokeOnMainThread(() => AlertPopup.ShowAlert("", ex.Message, 5));
                }
            });
        }

        async void Instance_Popped(object sender, Rg.Plugins.Popup.Events.PopupNavigationEventArgs e)
        {
            // remove event listener
            if (e.Page is ComplianceLib.Popups.NFCPopup)
            {
                // The handler is removed before the lid check, so an early return still stops
                // listening.
                Rg.Plugins.Popup.Services.PopupNavigation.Instance.Popped -= Instance_Popped;

                // If the lid is open and we want to do lid processing and we are not doing the pin change or serial number change which turn off the lid control temporarily
                // we don't send this event
                if (ComplianceData.Globals.IsEnforcer && !_consumer.IgnoreLid && !USBComms.PingEnforcer.Instance.OverrideLidControlNFCClose 
                    && PingEnforcer.Instance.SensorState != null && PingEnforcer.Instance.SensorState.State != null 
                    && !PingEnforcer.Instance.SensorState.State.Lid)
                    return;

                NFCClosed((e.Page as ComplianceLib.Popups.NFCPopup).FailMessage);
            }
        }

        /// <summary>
        /// Checks five permissions one after another and requests any that are not granted; returns
        /// true only when all five end up granted, so a single denial blocks NFC.
        /// </summary>
        async Task<bool> GetPermissions()
        {
            var s1 = PermissionStatus.Unknown;
            var s2 = PermissionStatus.Unknown;
            var s3 = PermissionStatus.Unknown;
            var s4 = PermissionStatus.Unknown;
            var s5 = PermissionStatus.Unknown;
            s1 = await Permissions.CheckStatusAsync<Permissions.CalendarRead>();
            if (s1 != PermissionStatus.Granted)
            {
                s1 = await Permissions.RequestAsync<Permissions.CalendarRead>();
            }
            s2 = await Permissions.CheckStatusAsync<Permissions.CalendarWrite>();
            if (s2 != PermissionStatus.Granted)
            {
                s2 = await Permissions.RequestAsync<Permissions.CalendarWrite>();
            }
            s3 = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
            if (s3 != PermissionStatus.Granted)
            {
                s3 = await Permissions.RequestAsync<Permissions.LocationWhenInUse>();
            }
            s4 = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
            if (s4 != PermissionStatus.Granted)
            {
                s4 = await Permissions.RequestAsync<Permissions.StorageRead>();
            }
            s5 = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
            if (s5 != PermissionStatus.Granted)
            {
                s5 = await Permissions.RequestAsync<Permissions.StorageWrite>();
            }

            if (s1 != PermissionStatus.Granted || s2 != PermissionStatus.Granted || s3 != PermissionStatus.Granted || s4 != PermissionStatus.Granted || s5 != PermissionStatus.Granted)
                return false;
            return true;
        }


    }

}
