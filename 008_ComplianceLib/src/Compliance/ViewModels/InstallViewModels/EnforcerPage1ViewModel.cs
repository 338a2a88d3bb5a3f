/*
 * Runs the first enforcer setup page, which follows the password gate. Open loads an
 * EnforcerConfig from storage when no page data is given, or reuses the one handed back from
 * EnforcerPage2. Next passes that instance forward so edits carry over. Back returns to
 * EnforcerPage0 without data, and that page's Open clears the password again.
 */
using System;

using Xamarin.Forms;

using Compliance.Data;
using Compliance.Views.InstallViews;
using Compliance.Views.Enforcer;

using UIBits;

using Language.ResX;

namespace Compliance.ViewModels.InstallViewModels
{
    public class EnforcerPage1ViewModel : BaseViewModel
    {
        public Command Next { get; set; }

        EnforcerConfig _Config;


        public EnforcerPage1ViewModel()
        {
            this.Back = new Command(async () =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<EnforcerPage0>());
            });
            this.Next = new Command(async () =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<EnforcerPage2>(), Config, false);
            });
            this.Exit = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
        }

        public EnforcerConfig Config
        {
            get => _Config;
            set
            {
                SetProperty(ref _Config, value);
            }
        }

        public async override void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            if (page_data == null)
            {
                Config = await EnforcerConfig.Load();
            }
            else
            {
                // Page data that is not an EnforcerConfig leaves Config null through the as cast.
                Config = page_data as EnforcerConfig;
            }
            base.Open(pageContainer, page_data);
        }
    }
}
