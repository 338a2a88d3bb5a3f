/*
 * Runs the first device-link setup page. Open either loads a DeviceLinkConfig from storage or
 * reuses the one handed in, and Next forwards that same instance to DeviceLinkPage2 so edits carry
 * over. Back and Exit both return to the initial setup view. NumberTest and NumberTest2 are
 * bindable doubles whose setters log each new value through Log.Debug.
 */
using System;

using Xamarin.Forms;

using Compliance.Data;
using Compliance.Views.InstallViews;

using UIBits;

using ComplianceInterfaces;
using ComplianceDebug;

namespace Compliance.ViewModels.InstallViewModels
{
    public class DeviceLinkPage1ViewModel : BaseViewModel
    {
        public Command Next { get; set; }

        DeviceLinkConfig _Config;
        double _NumberTest;
        double _NumberTest2;

        public DeviceLinkPage1ViewModel()
        {
            this.Next = new Command(() =>
            {
                _pageContainer.LoadContent(PageFactory.Instance.GetView<DeviceLinkPage2>(), Config, false);
            });
            this.Exit = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
            this.Back = new Command(() =>
            {
                _pageContainer.LoadContent(Compliance.Views.InitialSetupView.create());
            });
        }

        public DeviceLinkConfig Config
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
                Config = await DeviceLinkConfig.Load();
            }
            else
            {
                Config = page_data as DeviceLinkConfig;
            }
            base.Open(pageContainer, page_data);

            // This assignment runs after the config is set and after base.Open, so each time the
            // page opens it writes a debug log entry.
            NumberTest = 11.86;
        }

        public double NumberTest
        {
            get => _NumberTest;
            set
            {
                SetProperty(ref _NumberTest, value);
                // The value is logged after SetProperty whether or not it changed.
                Log.Debug("NumberTest set to " + value.ToString());
            }
        }
        public double NumberTest2
        {
            get => _NumberTest2;
            set
            {
                SetProperty(ref _NumberTest2, value);
                Log.Debug("NumberTest2 set to " + value.ToString());
            }
        }
    }
}
