using Compliance;
using Compliance.ViewModels;
using ComplianceLib.Views.Menu;
using Language.ResX;
using Xamarin.Forms;

namespace ComplianceLib.ViewModels.DataLogs
{
    /// <summary>
    /// Chooses between the data-log files stored here and extracting sessions from a detector;
    /// both of those screens come back here with Back.
    /// </summary>
    public class ChoseLog : BaseViewWithBackModel
    {
        public Command StoredLogs { get; set; }
        public Command ExtractLog { get; set; }

        public ChoseLog()
        {
            Title = AppResources.Data_log;

            Exit = new Command(() => { LoadHomeView(true); });
            Back = new Command(() =>
            {
                LoadHomeView(false);
                var items = Menu.Menu.GetMenu(Globals.AccessLevel);
                _pageContainer.PopupContent(PageFactory.Instance.GetView<MenuView>(), items);
            });
            // SessionList reads its files only when opened without page data.
            StoredLogs = new Command(() => { _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.DataLogs.SessionList>()); });
            ExtractLog = new Command(() => { _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.DataLogs.SessionExtractor>()); });
        }
    }
}
