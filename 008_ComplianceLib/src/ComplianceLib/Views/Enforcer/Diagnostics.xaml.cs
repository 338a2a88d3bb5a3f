using Compliance.Interfaces;
using Compliance.ViewModels;
using Syncfusion.ListView.XForms;
using System;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using ComplianceLib.Templates;
using USBComms;
using ComplianceData;
using Language;

namespace ComplianceLib.Views.Enforcer
{
	[SuppressMessage("br", "XFOUT005", Justification = "IDE Path Errors")]
	public partial class Diagnostics : ContentView, IPage
    {
	    public ViewModels.Enforcer.Diagnostics Model { get; set; }

	    public Diagnostics()
        {
            InitializeComponent();

		    Model = new ViewModels.Enforcer.Diagnostics();
	        BindingContext = Model;
	        // Only additions are handled; each added test gets a handler that re-measures its
	        // cell when its status lines change.
	        testList.DataSource.DisplayItems.CollectionChanged += DisplayItems_CollectionChanged;
	    }

	    private async void DisplayItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
	    {
	        if (e.Action == NotifyCollectionChangedAction.Add)
            {
	            foreach (ViewModels.Enforcer.CompletedTest item in e.NewItems)
	            {

                    item.PropertyChanged += async delegate
                    {
                        // Status changes may be raised off the UI thread, and the cell must only be
                        // touched on the main thread.
                        await Device.InvokeOnMainThreadAsync(()=>
                        {
                            // The index is looked up now, so it refers to where the item sits
                            // at the time of the node change.
                            var cell = testList.ItemContainerGenerator.ContainerFromIndex(testList.DataSource.DisplayItems.IndexOf(item));
                            if (cell != null)
                            {
                                // -1 removes the height cap so the cell can grow or shrink to fit
                                // the new status lines.
                                cell.MaximumHeightRequest = -1;
                            }
                        });
	                };
	            }
	        }
	    }

        public void Close()
        {
            // Closes in the reverse order of Open, model first and then the status view.
            Model.Close();
            EnforcerStatus.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
	    {
	        EnforcerStatus.Open(pageContainer, page_data);
		    Model.Open(pageContainer, page_data);
        }
        private void EnforcerStatus_EnforcerStatusUpdate(EnforcerSystemStatus s)
        {
            Model.EnforcerStatusUpdate(s);
        }
    }
}
