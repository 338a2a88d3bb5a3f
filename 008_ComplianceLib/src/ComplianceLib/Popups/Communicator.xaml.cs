/*
 * A popup that posts Data to url through ComplianceCloud.Communicator, parses the JSON reply as
 * ReturnType and reports the outcome through Done. Send<T> only builds an instance, Show fills the
 * labels and pushes it, and OnAppearing starts DoSend, so the request begins when the popup
 * appears. Cancel trips the shared token, raises Canceled and pops the popup, while the background
 * work still finishes by raising Done with DidUserCancel set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace ComplianceLib.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Communicator : PopupPage
	{
		public int Timeout = 0;

		private CancellationToken _token;
		/// <summary>
		/// Created anew by each DoSend. Before the popup appears it is null, and cancelling then
		/// only raises Canceled and pops.
		/// </summary>
		private CancellationTokenSource _tokenSource;

		public event EventHandler<CommunicatorResponse> Done;
		public event EventHandler Canceled;

		public Type ReturnType { get; set; }
		public string Message { get; set; }
		public String url { get; set; }

		public object Data { get; set; }

		public Communicator ()
		{
			InitializeComponent ();
			BindingContext = this;
		}

		private void btnCancel_Clicked (object sender, EventArgs e)
		{
			_tokenSource?.Cancel ();
			Canceled?.Invoke (sender, e);
			Rg.Plugins.Popup.Services.PopupNavigation.Instance.PopAsync (true);
		}

		protected override void OnAppearing ()
		{
			DoSend ();
			base.OnAppearing ();
		}

		/// <summary>
		/// Only constructs the popup; the caller must subscribe to Done and call Show.
		/// </summary>
		public static Communicator Send<T>(string url, object data, string title, string message, int timeout = 0) {
			return new Communicator {
				url = url,
				Timeout = timeout,
				Title = title,
				Message = message,
				Data = data,
				ReturnType = typeof(T)
			};
		}

		public void Show ()
		{
			// The labels are set here, so changing Message or Title after Show has no effect on
			// them.
			lblLabel.Text = Message;
			lblTitle.Text = Title;
			Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync (this, true);
		}

		private void DoSend() {
			ComplianceCloud.Communicator c = new ComplianceCloud.Communicator ();
			_tokenSource = new CancellationTokenSource ();
			_token = _tokenSource.Token;
			CancellationToken token = _token;

			// All network and parsing work runs off the UI thread.
			Task.Run (() => {
				CommunicatorResponse r = new CommunicatorResponse ();
				string js = "";

				try {
					// A cancel stops a send not yet started and aborts one under way.
					var send = Task.Run (() => c.Send (url, Data, token), token);
					// Throws OperationCanceledException as soon as the token is cancelled, without
					// waiting for the send.
					Task.WaitAny (new Task[] { send }, token);
					js = send.GetAwaiter ().GetResult ();
					r.Data = Newtonsoft.Json.JsonConvert.DeserializeObject (js, ReturnType);

				} catch (OperationCanceledException) {
					r.Error = "User Cancelled";
					r.DidUserCancel = true;
				} catch (AggregateException exx) {

					// Every inner exception is marked handled, so the outer catch never sees them;
					// a TaskCanceledException marks a cancel, any other sets its message as Error.
					exx.Handle (ex => true);

					foreach (Exception ex in exx.InnerExceptions) {
						if (ex is TaskCanceledException) {
							r.Error = "User Cancelled";
							r.DidUserCancel = true;
						} else if (r.Error == null) {
							r.Error = ex.Message;
						}
					}

				} catch (Exception ex) {
					r.Error = ex.Message;
				}

				// A cancel overrides any data or error already set, even if a reply arrived.
				if (token.IsCancellationRequested) {
					r.Data = null;
					r.Error = "User Cancelled";
					r.DidUserCancel = true;
				}

				// ClosePopup posts the removal as a further main-thread item, so Done handlers run
				// before the page removal starts.
				MainThread.BeginInvokeOnMainThread (() => {
					ClosePopup (this);
					Done?.Invoke (this,  r);
				});
			});
		}



		/// <summary>
		/// If the cancel button has already popped the page, the removal here may fail; the
		/// exception is logged, not rethrown.
		/// </summary>
		private void ClosePopup(Rg.Plugins.Popup.Pages.PopupPage page)
		{
			Device.BeginInvokeOnMainThread (async () => {
				try
				{
					await Rg.Plugins.Popup.Services.PopupNavigation.Instance.RemovePageAsync(page, true);
				}
				catch (Exception ex)
				{
					ComplianceDebug.Log.Error ("Failed to pop page " + ex.Message,"ClosePopup", "/Users/devuser/Projects/watchgas/ComplianceLib/Popups/Communicator.xaml.cs",128);
				}
			});
		}
	}

	/// <summary>
	/// On failure Data is null and Error holds a message. On cancel Error is "User Cancelled" and
	/// DidUserCancel is true.
	/// </summary>
	public class CommunicatorResponse {
		public object Data { get; set; }
		public String Error { get; set; }
		public bool DidUserCancel { get; set; }

		public CommunicatorResponse() {

		}

	}
}
