/*
 * Popup that reports a failed device exchange: the static Show turns a comms failure into a
 * localized title and message, then pushes the popup. The page binds to itself, and its Title and
 * Message raise PropertyChanged so the labels update. Cancel removes the popup on the main thread,
 * and a failed removal is logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using CommonComms;
using Language.ResX;
using Rg.Plugins.Popup.Services;

namespace ComplianceLib.Popups
{
    using Rg.Plugins.Popup.Pages;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public partial class NFCFailPopup : PopupPage, INotifyPropertyChanged
    {
        string _Title;
        string _Message;
        
        public NFCFailPopup()
        {
            InitializeComponent();
            // The labels bind to Title and Message on this page itself, so no separate view model
            // is needed.
            BindingContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            var changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Same rule as the shared model base: an equal value returns false and raises nothing.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value,
                [CallerMemberName]string propertyName = "",
                Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
        public string Title
        {
            get { return _Title; }
            set
            {
                SetProperty(ref _Title, value);
            }
        }
        public string Message
        {
            get { return _Message; }
            set
            {
                SetProperty(ref _Message, value);
            }
        }

        void btnCancel_Clicked(object sender, System.EventArgs e)
        {
            this.ClosePopup(this);
        }

        /// <summary>
        /// Removes the popup page.
        /// </summary>
        /// <param name="page">Page to remove.</param>
        void ClosePopup(PopupPage page)
        {
            // Removal is posted to the main thread and awaited there; any exception is logged and
            // not rethrown, so a popup that was already removed does not crash the tap.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await PopupNavigation.Instance.RemovePageAsync(page, true);
                }
                catch (Exception ex)
                {
                    ComplianceDebug.Log.Error("Failed to pop page " + ex.Message);
                }
            });
        }

        public void Show()
        {
            // The push is started but not awaited, so Show returns before the popup appears.
            PopupNavigation.Instance.PushAsync(this);
        }

        public static void Show(ComplianceInterfaces.ICommsMessage failMessage)
        {
            var popup = new NFCFailPopup();
            // A CommsMessageError carries its own text, which is shown as given; any other message
            // is read as a CommsMessage and handled by its ErrorCode.
            if (failMessage is CommonComms.CommsMessageError)
            {
                ComplianceDebug.Log.Debug("NFC Scan done error " + (failMessage as CommsMessageError).Message);
                popup.Title = AppResources.DeviceCommunicationFailed;
                popup.Message = (failMessage as CommsMessageError).Message;
            }
            else
            {
                ComplianceDebug.Log.Debug("NFC Scan done error code " + (failMessage as CommsMessage).ErrorCode);
                // Codes 1 to 4, 100, 101 and any unknown code all share the communication-failed
                // title; codes 5 and 6 get their own titles and fixed messages.
                switch ((failMessage as CommsMessage).ErrorCode)
                {
                    case 1:
                        popup.Title = AppResources.DeviceCommunicationFailed;
                        // ErrorInfo is shown as at least two hex digits with a 0x prefix, so an
                        // ErrorInfo of 10 gives 0x0A.
                        popup.Message = string.Format(AppResources.UnrecognisedCommand, "0x" + (failMessage as CommsMessage).ErrorInfo.ToString("X2"));
                        break;
                    case 2:
                        popup.Title = AppResources.DeviceCommunicationFailed;
                        popup.Message = string.Format(AppResources.CSUMFail, "0x" + (failMessage as CommsMessage).ErrorInfo.ToString("X2"));
                        break;
                    case 3:
                        popup.Title = AppResources.DeviceCommunicationFailed;
                        popup.Message = string.Format(AppResources.Timeout, "0x" + (failMessage as CommsMessage).ErrorInfo.ToString("X2"));
                        break;
                    case 4:
                        popup.Title = AppResources.DeviceCommunicationFailed;
                        // Unlike the other cases, the length is passed unformatted, so a value of
                        // 10 appears as 10.
                        popup.Message = string.Format(AppResources.InvalidLength, (failMessage as CommsMessage).ErrorInfo);
                        break;
                    case 5:
                        popup.Title = AppResources.ScanProtected;
                        popup.Message = AppResources.InvalidPIN;
                        break;
                    case 6:
                        popup.Title = AppResources.UpgradeFailed;
                        popup.Message = AppResources.UpgradeCRCFailed;
                        break;
                    case 100:
                        popup.Title = AppResources.DeviceCommunicationFailed;
                        popup.Message = "Checksum fail on response";
                        break;
                    case 101:
                        popup.Title = AppResources.DeviceCommunicationFailed;
                        popup.Message = "Length incorrect on response";
                        break;
                    default:
                        popup.Title = AppResources.DeviceCommunicationFailed;
                        // The unknown code itself is shown in hex: code 200 gives 0xC8, and
                        // because X2 is only a minimum width, 300 gives 0x12C.
                        popup.Message = string.Format(AppResources.UnknownError, "0x" + (failMessage as CommsMessage).ErrorCode.ToString("X2"));
                        break;
                }
            }

            popup.Show();
        }

    }
}
