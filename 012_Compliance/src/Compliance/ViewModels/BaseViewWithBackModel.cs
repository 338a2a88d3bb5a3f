/*
 * View-model base for screens with a back button: it adds the back-arrow image and a CloseMenu
 * command that forwards to the Back command.
 */
using CommonComms;
using NFCComms;
using UIBits.Controls;
using Xamarin.Forms;
using USBComms;
using CommonDevice;
using ComplianceData;

namespace Compliance.ViewModels
{
    using Data;

	public class BaseViewWithBackModel : BaseViewModel
    {
        private ImageSource _BackButtonImage;

		public Command CloseMenu { get; set; }

		public BaseViewWithBackModel() : base ()
        {
			BackButtonImage = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.Return-arrow.png");

			CloseMenu = new Command(() =>
            {
                // Back is not assigned here, so a subclass must set it before CloseMenu runs; the
                // CanExecute check keeps a disabled Back from firing.
                if (Back.CanExecute(null))
                    Back.Execute(null);
                // Just go back
            });
        }

        public ImageSource BackButtonImage
        {
            get { return _BackButtonImage; }
            set
            {
                SetProperty(ref _BackButtonImage, value);
            }
        }
    }
}
