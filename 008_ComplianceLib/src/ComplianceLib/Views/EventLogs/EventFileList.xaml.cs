/*
 * Lists devices for selection on an event log page. Open loads the devices on a background task,
 * maps each to a SelectableDevice ordered by name then serial number, and hands the list to the
 * view model on the main thread. A load error is logged and an empty list is handed over instead.
 * The grid's column sizer takes its width ratios from GetRatio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance.Interfaces;
using Compliance.Data;
using ComplianceInterfaces;
using ComplianceLib.ViewModels.EventLogs;
using Xamarin.Forms;
using ComplianceLib.ViewModels;

namespace ComplianceLib.Views.EventLogs
{

    public partial class EventFileList : ContentView, IPage, IColumnWidthProvider
    {
        public ViewModels.EventLogs.EventFileList Model { get; set; }

        public EventFileList()
        {
            InitializeComponent();
            Model = new ViewModels.EventLogs.EventFileList();
            BindingContext = Model;
            // The sizer gets this view as its width provider, so GetRatio below sets the column
            // proportions.
            dataGrid.GridColumnSizer = new EventFileListColumnSizer(dataGrid, this);
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.AllowRefresh = true;
            Model.IsBusy = true;
            // Task.Run returns at once, so Open does not wait for the device load, and IsBusy is
            // already set before the load starts.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                List<Compliance.Data.Device> devices = await Compliance.Data.Device.GetDevices();

                // Each row gets the view model as its Listener. Rows with the same name, such as
                // two named Pump, are ordered by serial number.
                List<SelectableDevice> _devices = devices.Select(f => new SelectableDevice()
                {
                    DeviceType = f.DeviceType,
                    ID = f.ID,
                    Name = f.DeviceName,
                    Date = f.LastConnectionTime.TimeStampToDateTime(),
                    SerialNumber = f.SerialNumber,
                    Listener = Model
                }).OrderBy(f => f.Name).ThenBy(f => f.SerialNumber).ToList();

                await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() =>
                {
                    Model.Open(pageContainer, _devices);
                });
                }
                catch (Exception ex)
                {
                    ComplianceDebug.Log.Error("Problem reading devices: " + ex.Message);
                    // Open with an empty list so the busy state ends and the grid is shown.
                    await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() =>
                    {
                        Model.Open(pageContainer, new List<SelectableDevice>());
                    });
                }

            });
          
        }

        public void Close()
        {
            Model.Close();
        }

        /// <summary>
        /// Ratios are relative weights. With Date, Name, SerialNumber and Selected the total is 8,
        /// so SerialNumber gets 3/8 of the width, and any other column weighs 1.
        /// </summary>
        public int GetRatio(string columnname)
        {
            switch (columnname)
            {
                case "Date": return 2;
                case "Name": return 2;
                case "SerialNumber": return 3;
                case "Selected": return 1;
                default:return 1;
            }
        }
    }
}
