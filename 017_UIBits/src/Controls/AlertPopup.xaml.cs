/*
 * Builds and shows a modal popup with a title, a message and up to three buttons, through static
 * helpers for busy, info, OK and yes/no dialogs. Each helper creates a new instance and sets its
 * texts, button visibility, callbacks and close delay. Show then copies those values into the
 * labels and pushes the page onto the popup stack. A button press, or the timer started in
 * OnAppearing when CloseTime is positive, removes the page on the main thread and then runs the
 * action stored for that button, if any.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Services;

namespace UIBits.Controls
{
    public partial class AlertPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        public AlertPopup()
        {
            InitializeComponent();
        }


        public string Message { get; set; }

        public int CloseTime { get; set; }

        /// <summary>
        /// All properties must be set before this call, because it copies them into the controls
        /// only once. The push is not awaited, so this returns before the popup is on screen.
        /// </summary>
        public void Show()
        {
            lblLabel.Text = Message;
            lblTitle.Text = Title;

            this.btnCancel.IsVisible = ShowCancel;
            this.btnYes.IsVisible = ShowYesNo;
            this.btnNo.IsVisible = ShowYesNo;

            PopupNavigation.Instance.PushAsync(this);
        }

        //Nur ein Timer
        public static void ShowBusyAlert(string title, string message, int autoclose)
        {
            var alert = new AlertPopup();
            alert.Title = title;
            alert.Message = message;

            // No button is shown, so only the CloseTime timer removes this popup.
            alert.ShowCancel = false;
            alert.ShowYesNo = false;

            alert.CloseTime = autoclose;
            alert.Show();
        }

        // Nur ein Info Dialog
        public static void ShowAlert(string title, string message, int autoclose = 0)
        {
            var alert = new AlertPopup();
            alert.Title = title;
            alert.Message = message;

            // Cancel keeps its default text and only closes the popup, with no follow-up action.
            alert._cancelAction = null;
            alert.ShowCancel = true;
            alert.ShowYesNo = false ;

            alert.CloseTime = autoclose;
            alert.Show();
        }

        // Nur ein Info Dialog Mit OK Aktion
        public static void ShowAlert(string title, string message, int autoclose, System.Action CancelAction)
        {
            var alert = new AlertPopup();
            alert.Title = title;
            alert.Message = message;
            alert.ShowCancel = true;
            alert.ShowYesNo = false;
            alert._cancelAction = CancelAction;

            alert.CloseTime = autoclose;
            alert.Show();
        }

        // Info Dialog Mit OK Aktion
        public static void ShowAlertOK(string title, string message, System.Action okAction)
        {
            var alert = new AlertPopup();
            alert.Title = title;
            alert.Message = message;
            alert.ShowCancel = true;
            alert.ShowYesNo = false;
            alert._cancelAction = okAction;
            // The cancel button serves as the single OK button. CloseTime 0 starts no timer, so
            // the popup stays until OK is pressed.
            alert.btnCancel.Text = "OK";

            alert.CloseTime = 0;
            alert.Show();
        }

        // Ja Nein aktion
        public static void ShowAlertYesNo(string title, string message, int autoclose, System.Action NoAction, System.Action YesAction)
        {
            var alert = new AlertPopup();
            alert.Title = title;
            alert.Message = message;
            alert.ShowCancel = false;
            alert.ShowYesNo = true;
            alert.CloseTime = autoclose;
            alert._NoAction = NoAction;
            alert._YesAction = YesAction;
            alert.Show();
        }

        // Ja Nein aktion: a NORMAL alert stays until it is answered
        public static void ShowAlertYesNo(string title, string message, ALERT_TYPE type, System.Action NoAction, System.Action YesAction)
        {
            ShowAlertYesNo(title, message, 0, NoAction, YesAction);
        }

        protected override void OnAppearing()
        {
            // CloseTime is whole seconds: autoclose 5 removes the popup 5 seconds after it
            // appears. Zero or a negative value starts no timer.
            if (CloseTime > 0 )
            {
                Device.StartTimer(new System.TimeSpan(0, 0, CloseTime), () =>
                {
                    ClosePopup(this, null);
                    // Returning false makes the timer fire only once. No action is passed, so an
                    // automatic close runs no button callback.
                    return false;
                });
            }
            base.OnAppearing();
        }


        public bool ShowCancel { get; set; }
        public bool ShowYesNo { get; set; }

        /// <summary>
        /// A failed removal is only logged, and the action a still runs afterwards on the main
        /// thread.
        /// </summary>
        private void ClosePopup(Rg.Plugins.Popup.Pages.PopupPage page,System.Action a)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await PopupNavigation.Instance.RemovePageAsync(page);
                }
                catch (Exception ee)
                {
                    ComplianceDebug.Log.Error("Failed to pop page " + ee.Message);
                }
                if (a != null)
                    a.Invoke();
            });
        }

        private void btnCancel_Clicked(object sender, EventArgs e)
        {
            ClosePopup(this, _cancelAction);
        }

        private Action _cancelAction;

        private Action _NoAction;
        private void btnNo_Clicked(object sender, EventArgs e)
        {
            ClosePopup(this, _NoAction);
        }

        private Action _YesAction;
        private void btnYes_Clicked(object sender, EventArgs e)
        {
            ClosePopup(this, _YesAction);
        }
    }

    public enum ALERT_TYPE
    {
        NORMAL
    }
}
