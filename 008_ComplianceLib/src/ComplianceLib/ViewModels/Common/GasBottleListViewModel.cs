/*
 * Shows the stored gas bottles and lets the user add, edit or delete one, or return to the home
 * view or the menu. Open loads the list with GasBottle.LoadAll and clears the selection. The
 * selection drives IsBottleSelected, which decides whether EditBottle and DeleteBottle can run.
 * All commands share one isExecuting flag so that only one action proceeds at a time; Open and the
 * delete dialog's callbacks clear it again.
 */
using System;
using System.Collections.Generic;
using Compliance;
using Compliance.ViewModels;
using Compliance.Interfaces;
using Compliance.Data;
using Compliance.Popups;
using Language.ResX;
using ComplianceData;
using ComplianceLib.ViewModels.Menu;
using ComplianceLib.Views.Common;
using Command = Xamarin.Forms.Command;

namespace ComplianceLib.ViewModels.Common
{
	public class GasBottleListViewModel : BaseViewWithBackModel
	{
        /// <summary>
        /// Every command sets this before acting, so a repeated tap while navigation or a dialog is
        /// pending returns early; the can-execute lambdas also read it.
        /// </summary>
        bool isExecuting = false;
        private bool _IsBottleSelected = false;
        private List<GasBottle> _ExistingBottles;
        private GasBottle _SelectedGasBottle;

        public Command AddBottle { get; set; }
        public Command EditBottle { get; set; }
        public Command DeleteBottle { get; set; }

        public GasBottleListViewModel()
        {
            Title = AppResources.Gas_Bottle_List;
            isExecuting = false;
            Exit = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }

                isExecuting = true;
                LoadHomeView(true);
            });

            Back = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }

                isExecuting = true;

                LoadHomeView(false);
                List<MenuItem> items = ComplianceLib.ViewModels.Menu.Menu.GetMenu(Globals.AccessLevel);
                _pageContainer.PopupContent(PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(), items);
            });

            // Opens the editor with no page data, whereas EditBottle passes the selected bottle.
            AddBottle = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }
                isExecuting = true;
           
                _pageContainer.LoadContent(PageFactory.Instance.GetView<GasBottleEditorView>());

            }, ()=> { return !isExecuting;});

            EditBottle = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }
                isExecuting = true;
               
                _pageContainer.LoadContent(PageFactory.Instance.GetView<GasBottleEditorView>(), SelectedGasBottle);

            }, () => { return (IsBottleSelected && !isExecuting); });

            DeleteBottle = new Command(() =>
            {
                if (isExecuting)
                {
                    return;
                }
                isExecuting = true;
                
               // The cancel callback only releases isExecuting. The confirm callback deletes the
               // bottle, clears the selection (which disables Edit and Delete), reloads the list
               // and raises a change for ExistingBottles, since that property has no setter,
               // before releasing the flag.
               UserAlerts.DecisionUser(String.Format(AppResources.DeleteBottle,SelectedGasBottle.Name),
                    () => 
                    {
                        isExecuting = false;
                    },
                    async () =>
                    {
                        await SelectedGasBottle.Delete();
                        SelectedGasBottle = null;
                        _ExistingBottles = await GasBottle.LoadAll();
                        OnPropertyChanged(nameof(ExistingBottles));
                        UserAlerts.AlertUserWait(AppResources.BottleDeleted);
                        isExecuting = false;
                    });
            }, () => { return (IsBottleSelected && !isExecuting); });
        }

        public override async void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            // Clears a flag left set by Exit, Back, AddBottle or EditBottle, so the commands work
            // again when the page is reopened.
            isExecuting = false;
            SelectedGasBottle = null;
            _ExistingBottles = await GasBottle.LoadAll();
            // An empty property name tells bindings that every property changed, so the list and
            // the selection refresh together.
            OnPropertyChanged(string.Empty);
        }

        public bool IsBottleSelected
        {
            get { return _IsBottleSelected; }

            set
            {
                // The can-execute checks of Edit and Delete are read again only when
                // ChangeCanExecute is called, so it is called only when the value really changes.
                if (SetProperty(ref _IsBottleSelected, value))
                {
                    DeleteBottle.ChangeCanExecute();
                    EditBottle.ChangeCanExecute();
                }
            }
        }

        public List<GasBottle> ExistingBottles { get { return _ExistingBottles; } }

        public GasBottle SelectedGasBottle
        {
            get
            {
                return _SelectedGasBottle;
            }

            set
            {
                // IsBottleSelected follows the new value: picking a bottle sets it to true, and
                // setting null, as Open and delete do, sets it to false.
                if ( SetProperty(ref _SelectedGasBottle, value))
                {
                    if (SelectedGasBottle != null)
                    {
                        IsBottleSelected = true;
                    }
                    else
                    {
                        IsBottleSelected = false;
                    }
                }
            }
        }
    }
}
