/*
 * Shows a modal popup with a title and message, runs one caller-supplied job on a background
 * thread, and closes itself when the job returns. A static ShowBusy overload builds the page and
 * stores the job, its callbacks and a shared data object in private fields. It then pushes the
 * page onto the popup stack. One second after the page appears, the job runs with the page passed
 * in as its IProgress<double>, so its calls to Report update Progress on the main thread. When the
 * job returns, the finished or failed callback runs on true or false, and then the page is removed
 * from the popup stack.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ComplianceDebug;

namespace ComplianceLib.Popups
{
    /// <summary>
    /// The busy operation popup for the application.
    /// </summary>
    public partial class Busy : PopupPage, INotifyPropertyChanged, IProgress<double>
    {
        #region declarations
        /// <summary>
        /// These fields change only through SetProperty, so listeners on PropertyChanged are told
        /// about every real change.
        /// </summary>
        private double _Progress;
        private bool _ShowProgress = false;
        private bool _ShowCancel = false;
        private string _Title;
        private string _Message;

        /// <summary>
        /// Each ShowBusy overload sets exactly one of _asyncaction and _action. OnAppearing runs
        /// whichever one is not null and treats its bool result as success or failure.
        /// </summary>
        private Func<object, IProgress<double>, Task<bool>> _asyncaction;
        private Func<object, IProgress<double>, bool> _action;
        private Action<object> _finished;
        private Action<object> _failed;
        /// <summary>
        /// Only the overload that also turns on ShowCancel sets _cancel, and btnCancel_Clicked is
        /// its only caller.
        /// </summary>
        private Action<object> _cancel;
        /// <summary>
        /// The caller's object, handed unchanged to the job and to every callback.
        /// </summary>
        private object _data;
        #endregion

        #region constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="T:ComplianceLib.Popups.Busy"/> class.
        /// </summary>
        public Busy()
        {
            InitializeComponent ();
            // Binding to the page itself lets bindings in the page's markup resolve against the
            // properties declared below.
            this.BindingContext = this;
        }
        #endregion

        #region INotifyPropertyChanged Implementation
        /// <summary>
        /// Occurs when property changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the property changed event.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            // The handler is copied to a local first, so a subscriber removed on another thread
            // between the null check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler changed = PropertyChanged;
            if (changed == null)
                return;

            changed.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the property.
        /// </summary>
        /// <returns><c>true</c>, if property was seted, <c>false</c> otherwise.</returns>
        /// <param name="backingStore">Backing store.</param>
        /// <param name="value">Value.</param>
        /// <param name="propertyName">Property name.</param>
        /// <param name="onChanged">On changed.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        protected bool SetProperty<T>(
            ref T backingStore, T value,
            [CallerMemberName]string propertyName = "",
            Action onChanged = null)
        {
            // When the value is unchanged, this returns false and raises nothing, so setting the
            // same value again causes no refresh. Otherwise onChanged runs before subscribers are
            // told.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion

        #region properties
        /// <summary>
        /// Gets or sets the progress value.
        /// </summary>
        /// <value>The progress value.</value>
        public double Progress
        {
            get { return _Progress; }
            set { SetProperty(ref _Progress, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:ComplianceLib.Popups.Busy"/> show progress.
        /// </summary>
        /// <value><c>true</c> if show progress; otherwise, <c>false</c>.</value>
        public bool ShowProgress
        {
            get { return _ShowProgress; }
            set { SetProperty(ref _ShowProgress, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="T:ComplianceLib.Popups.Busy"/> show cancel.
        /// </summary>
        /// <value><c>true</c> if show cancel; otherwise, <c>false</c>.</value>
        public bool ShowCancel
        {
            get { return _ShowCancel; }
            set { SetProperty(ref _ShowCancel, value); }
        }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>The title.</value>
        public string Title
        {
            get { return _Title; }
            set { SetProperty(ref _Title, value); }
        }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return _Message; }
            set { SetProperty(ref _Message, value); }
        }
        #endregion

        #region methods
        /// <summary>
        /// Shows the popup.
        /// </summary>
        public void Show()
        {
            // Title and Message are copied into the labels here, at show time.
            lblLabel.Text = Message;
            lblTitle.Text = Title;
            // The push is not awaited, so Show returns before the popup is on screen. OnAppearing
            // starts the job once the page appears.
            Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(this);
        }

        /// <summary>
        /// Handles the Clicked event of the btnCancel control.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event arguments.</param>
        private void btnCancel_Clicked(object sender, EventArgs e)
        {
            // This only calls the caller's cancel callback with _data. It neither stops the
            // running job nor closes the popup.
            if (_cancel != null)
                _cancel(_data);
        }

        /// <summary>
        /// Raises the appearing event.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The callback returns false, so the timer fires just once, one second after the page
            // appears.
            Device.StartTimer(
                new TimeSpan(0, 0, 1),
                () =>
                {
                    // The job runs on a thread-pool thread, so _finished and _failed are also
                    // called off the main thread and must marshal any UI work themselves.
                    Task.Run(
                        async () =>
                        {
                          try
                          {
                            if (_action != null)
                            {
                                if (_action(_data, this))
                                {
                                    _finished(_data);
                                }
                                else
                                {
                                    _failed(_data);
                                }
                            }


                            // Both delegates are checked in turn. ShowBusy sets only one of them,
                            // so only one job runs per popup.
                            if (_asyncaction != null)
                            {
                                if (await _asyncaction(_data, this))
                                {
                                    _finished(_data);
                                }
                                else
                                {
                                    _failed(_data);
                                }
                            }

                          }
                          catch (Exception e)
                          {
                            Log.Error($"Busy job failed {e.Message}", "OnAppearing");
                            _failed(_data);
                          }
                          finally
                          {
                            // This runs only after the job and its callback have returned or thrown,
                            // so the popup stays up until that callback finishes.
                            ClosePopup(this);
                          }
                        });
                    return false;
                });
        }

        private void ClosePopup(PopupPage page)
        {
            // RemovePageAsync is marshalled to the main thread because ClosePopup is called from
            // the background task. A failure to remove the page is logged, not thrown.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(page);
                }
                catch (Exception e)
                {
                    Log.Error($"Failed to pop page {e.Message}", "ClosePopup");
                }
            });
        }
        #endregion

        #region static methods
        /// <summary>
        /// Shows the busy.
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="message">Message.</param>
        /// <param name="asyncaction">Async action.</param>
        /// <param name="data">Data.</param>
        public static void ShowBusy(string title, string message, Func<object, IProgress<double>, Task<bool>> asyncaction, Action<object> finished, Action<object> failed, object data)
        {
            // The object initializer can set private fields because this code is inside Busy. This
            // overload shows progress but offers no cancel button.
            var lBusy = new Busy
            {
                Title = title,
                Message = message,
                _asyncaction = asyncaction,
                _action = null,
                _failed = failed,
                _finished = finished,
                _data = data,
                ShowProgress = true
            };
            lBusy.Show();
        }

        /// <summary>
        /// Shows the busy.
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="message">Message.</param>
        /// <param name="action">Action.</param>
        /// <param name="data">Data.</param>
        public static void ShowBusy(string title, string message, Func<object, IProgress<double>, bool> action, Action<object> finished, Action<object> failed, object data)
        {
            // Works like the async overload, but the job is a synchronous function that
            // OnAppearing calls directly inside the background task.
            var lBusy = new Busy
            {
                Title = title,
                Message = message,
                _action = action,
                _asyncaction = null,
                _failed = failed,
                _finished = finished,
                _data = data,
                ShowProgress = true
            };
            lBusy.Show();
        }

        /// <summary>
        /// Shows the busy.
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="message">Message.</param>
        /// <param name="action">Action.</param>
        /// <param name="data">Data.</param>
        public static void ShowBusy(string title, string message, Func<object, IProgress<double>, bool> action, Action<object> finished, Action<object> failed, Action<object> cancel, object data)
        {
            // Adds a cancel callback and turns on ShowCancel. The job still runs to completion
            // whether or not cancel is pressed.
            var lBusy = new Busy
            {
                Title = title,
                Message = message,
                _action = action,
                _asyncaction = null,
                _failed = failed,
                _finished = finished,
                _data = data,
                _cancel = cancel,
                ShowCancel = true,
                ShowProgress = true
            };
            lBusy.Show();
        }
        #endregion

        /// <summary>
        /// The job calls this through the IProgress&lt;double&gt; it receives, so it normally runs
        /// on the background thread.
        /// </summary>
        public void Report(double value)
        {
            // Progress updates only when the value moves into a different tenth. With Progress at
            // 0.25, a report of 0.29 gives 2 against 2 and is dropped, while 0.31 gives 3 and is
            // applied. The int cast truncates toward zero, so every value from 0 up to just under
            // 0.1 falls in bucket 0.
            if (((int)(value * 10)) != ((int)(Progress * 10)))
            {
                // The set is marshalled to the main thread. Progress changes only when that queued
                // set runs, so several reports in the same new tenth can each queue a set before
                // it catches up.
                Xamarin.Essentials.MainThread.BeginInvokeOnMainThread(() =>
                {
                    Progress = value;
                });
            }
        }
    }
}
