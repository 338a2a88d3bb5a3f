/*
 * A popup for PIN entry bound to a PINDialogModel. It focuses the PIN field once shown, and on OK
 * or Cancel it removes itself and raises OKed with the model, or Canceled. The model carries
 * caller data, a message and the entered PIN, and enables OK only while the PIN is non-empty.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace ComplianceLib.Popups
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PINDialog : PopupPage
	{
		public event EventHandler<PINDialogModel> OKed;
		public event EventHandler Canceled;

		public PINDialogModel Model { get; set; }

		public PINDialog (PINDialogModel m)
		{
			InitializeComponent ();
			Model = m;
			this.BindingContext = Model;
		}


		/// <summary>
		/// The removal is posted to the main thread, so the OKed or Canceled event raised right
		/// after this call runs before the page is gone.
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
					ComplianceDebug.Log.Error ("Failed to pop page " + ex.Message,"ClosePopup", "/Users/devuser/Projects/watchgas/ComplianceLib/Popups/PINDialog.xaml.cs",32);
				}
			});
		}

		void OnCancel (object sender, EventArgs e)
		{
			ClosePopup (this);
			Canceled?.Invoke (sender, e);
		}

		void OnOK (object sender, EventArgs e)
		{
			ClosePopup (this);
			// Handlers receive the model, so they read EnteredPIN and Data from it.
			OKed?.Invoke (sender, Model);
		}

		protected override async void OnAppearing ()
		{
			base.OnAppearing ();

			// Yields once so Focus is called after OnAppearing has returned to the framework.
			await System.Threading.Tasks.Task.Delay (1);
			edtPIN.Focus ();
		}



	}

	public class PINDialogModel : Compliance.ViewModels.BaseViewModel {
		private object _data;
		private bool _isOKEnabled;
		private string _EnteredPIN;
		private string _Message;

		/// <summary>
		/// The caller's data is fixed here and exposed read-only through Data.
		/// </summary>
		public PINDialogModel(object d) {
			_data = d;
		}

		public object Data { get => _data;}

		public bool IsOKEnabled {
			get { return _isOKEnabled; }
			set {
				SetProperty (ref _isOKEnabled, value);
			}
		}

		public string EnteredPIN { 
			get { return _EnteredPIN; }
			set {
				// IsOKEnabled is recomputed only when SetProperty reports a change. For example,
				// "1234" enables OK, while "" or null disables it.
				if (this.SetProperty (ref _EnteredPIN, value))
					this.IsOKEnabled = !string.IsNullOrEmpty (this.EnteredPIN);
			}
		}

		public string Message { 
			get { return _Message; }
			set {
				SetProperty (ref _Message, value);
			}
		}
	}
}
