/*
 * Code-behind for a device-settings view that creates its view model, makes it the binding
 * context, and forwards page open and close calls to it. On open, the model receives the caller's
 * data only when it is boolean true; otherwise it receives the view's scroll view.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using Compliance.ViewModels.Common;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ComplianceLib.Views.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceSettingView : ContentView, IPage
    {
        /// <summary>
        /// When this list is set, Close closes each page in it after closing the model.
        /// </summary>
        private List<IPage> _pages;

        public DeviceSettingViewModel Model { get; set; }

        public DeviceSettingView()
        {
            this.InitializeComponent();

            this.Model = new DeviceSettingViewModel();

            this.BindingContext = this.Model;
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            // For example, true is passed on unchanged, but false, null or a non-boolean object
            // all send mScrollView to the model instead.
            if (page_data != null && page_data is Boolean && (Boolean) page_data == true)
                this.Model.Open(pageContainer, page_data);
            else
                this.Model.Open(pageContainer, this.mScrollView);
        }

        public void Close()
        {
            this.Model.Close();

            if (_pages != null)
            {
                foreach (var page in _pages)
                {
                    page.Close();
                }
            }
        }
    }
}
