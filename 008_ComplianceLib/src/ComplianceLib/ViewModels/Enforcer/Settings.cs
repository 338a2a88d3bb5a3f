/*
 * View model for a settings screen that saves several sub-pages together. Open takes the page list
 * from page_data and keeps only the pages that implement IPageWithSave. Save calls Save on each
 * kept page and then confirms to the user.
 */
using System.Collections.Generic;
using Compliance;
using Compliance.Interfaces;
using Compliance.Popups;
using Compliance.ViewModels;
using ComplianceLib.Views.Enforcer;
using Language.ResX;
using Xamarin.Forms;
namespace ComplianceLib.ViewModels.Enforcer
{

    public class Settings : BaseViewWithBackModel
    {
        public Command Save { get; set; }
        private bool _CanSave;
        /// <summary>
        /// Save's can-execute check reads CanSave, and the setter re-queries it only on an actual
        /// change.
        /// </summary>
        public bool CanSave {
            get => _CanSave;
            set {
                if (SetProperty(ref _CanSave, value)) {
                    Save.ChangeCanExecute();
                }
            }
        }
        public List<IPageWithSave> Pages { get; set; }
        public Settings()
        {
            Title = AppResources.Settings;
            Exit = new Command(() => {
                // Exit and Back do nothing until Open has supplied a page container.
                if (_pageContainer == null) { return; }
                LoadHomeView(true);
            });
            Back = new Command(() => {
                if (_pageContainer == null) { return; }
                _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Enforcer.SettingsHomePage>());
            });
            Save = new Command(async () => {
                // Calls Save on each page in list order; nothing here awaits their results.
                foreach (IPageWithSave p in Pages) {
                    p.Save();
                }
                CanSave = true;
                UserAlerts.AlertUserWait(AppResources.SettingsUpdated);
            }, () => CanSave);
        }
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            Pages = new List<IPageWithSave>();
            // page_data must be a List<IPage>: a null value or any other type makes this throw.
            // Pages without a save step are left out.
            foreach (IPage page in (List<IPage>)page_data) {
                if (page is IPageWithSave) {
                    Pages.Add(page as IPageWithSave);
                }
            }
            CanSave = true;
        }
    }
}
