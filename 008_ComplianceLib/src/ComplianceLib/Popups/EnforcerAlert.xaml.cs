/*
 * Shows a modal popup whose title, message and prompt bind to its own properties and, when
 * PromptRemove is set, watches the enforcer sensor while it is visible. The static Show fills the
 * properties and pushes the page. OnAppearing subscribes to the shared PingEnforcer instance, and
 * the sensor handler aborts NFC work and closes the popup. Every close path goes through Close,
 * which detaches the handler before removing the page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ComplianceDebug;
using Language.ResX;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Popups
{
    public partial class EnforcerAlert : PopupPage, INotifyPropertyChanged
    {
        public EnforcerAlert()
        {
            InitializeComponent();
            // XAML bindings resolve against this popup's own properties.
            this.BindingContext = this;
        }

        private void btnCancel_Clicked(object sender, EventArgs e)
        {
            Close();
        }

        private void Close()
        {
            // The PingEnforcer instance outlives the popup, so detaching here stops it from
            // holding this page and calling Close again; pinger is null when PromptRemove was
            // false.
            if (pinger != null)
            {
                pinger.EnforcerSensorUpdate -= Pinger_EnforcerSensorUpdate;
            }
            ClosePopup(this);
        }

        private void ClosePopup(PopupPage page)
        {
            // Removal is marshalled to the main thread, and exceptions are logged because one
            // escaping this async lambda would surface uncaught on the UI thread.
            Device.BeginInvokeOnMainThread(async () => {
                try
                {
                    await PopupNavigation.Instance.RemovePageAsync(page);
                }catch(Exception ex)
                {
                    Log.Error("Failed to pop page " + ex.Message);
                }
            });
        }

        #region Event Handlers
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "", Action onChanged = null)
        {
            // Equal values return false and raise nothing, so assigning the same Message twice
            // fires PropertyChanged once; onChanged runs before the notification.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion

        #region Properties
        private string _Title;
        public string Title
        {
            get => _Title;
            set => SetProperty<String>(ref _Title, value);
        }
        private string _Message;
        public string Message
        {
            get => _Message;
            set => SetProperty<String>(ref _Message, value);
        }
        private string _Prompt;
        public string Prompt
        {
            get => _Prompt;
            set => SetProperty<String>(ref _Prompt, value);
        }
        private bool _PromptRemove;
        public bool PromptRemove
        {
            get => _PromptRemove;
            set => SetProperty<Boolean>(ref _PromptRemove, value);
        }
        #endregion

        public void Show()
        {
            PopupNavigation.Instance.PushAsync(this);
        }

        private USBComms.PingEnforcer pinger = null;
        private bool lidHasOpened = false;
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // PromptRemove must be set before the page appears, which the static Show ensures;
            // lidHasOpened is reset so each showing starts fresh.
            if (PromptRemove)
            {
                lidHasOpened = false;
                pinger = USBComms.PingEnforcer.Instance;
                pinger.EnforcerSensorUpdate += Pinger_EnforcerSensorUpdate;
            }
        }

        private void Pinger_EnforcerSensorUpdate(USBComms.EnforcerSensorStatus s)
        {
            // A false Lid is treated as the lid opening; the NFC abort runs before Close, so the
            // exchange stops even if popup removal fails, and with no registered communicator only
            // the popup closes.
            if (!s.State.Lid)
            {
                lidHasOpened = true;
                var comm = DependencyService.Get<NFCComms.IST25Communicator>();
                if (comm != null)
                {
                    comm.LockAbort = false;
                    comm.Abort(true);
                }
                Close();
            }
            if (s.State.Lid && lidHasOpened)
            {
                Close();
            }
        }

        public static void Show(String message, String prompt, Boolean prompt_remove)
        {
            // Properties are assigned before Show so OnAppearing reads the final PromptRemove;
            // Title always comes from the localized resources.
            var popup = new EnforcerAlert();
            popup.Title = AppResources.EnforcerAlert;
            popup.Message = message;
            popup.Prompt = prompt;
            popup.PromptRemove = prompt_remove;
            popup.Show();
        }

    }
}
