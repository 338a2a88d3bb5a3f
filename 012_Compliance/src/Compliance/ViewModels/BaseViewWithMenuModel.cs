/*
 * View-model base for screens with a menu button; the button's command opens the menu password
 * view as a popup through the page container.
 */
using CommonDevice;
using ComplianceData;
using Xamarin.Forms;

namespace Compliance.ViewModels
{
    using Data;

	public class BaseViewWithMenuModel : BaseViewModel
    {
        private ImageSource _MenuButtonImage;

        public Command Menu { get; set; }

        public BaseViewWithMenuModel() : base()
        {
            MenuButtonImage = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.Menu-icon.png");

            Menu = new Xamarin.Forms.Command(() =>
            {
                if (Menu.CanExecute(null))
                {
                    // Uses the container stored by Open, so the menu works only after the view
                    // model has been opened.
                    _pageContainer.PopupContent(PageFactory.Instance.GetView("ComplianceLib.Views.Menu.MenuPassword"));
                }
            });
        }

        public ImageSource MenuButtonImage
        {
            get { return _MenuButtonImage; }
            set
            {
                SetProperty(ref _MenuButtonImage, value);
            }
        }

    }
}
