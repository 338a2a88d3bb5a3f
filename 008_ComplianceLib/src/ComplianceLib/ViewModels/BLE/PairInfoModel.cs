/*
 * Shows the stored details of one paired Bluetooth device and lets the user unpair it. Open takes
 * the device from page data; every property returns an empty string until then.
 */
using Compliance.Data;
using Compliance.ViewModels;
using ComplianceLib.Views.BLE;
using Xamarin.Forms;
using Compliance;
using Compliance.Interfaces;
using ComplianceDebug;
using BLEComms;
using ComplianceInterfaces;

namespace ComplianceLib.ViewModels.BLE
{
	public class PairInfoModel : BaseViewWithBackModel
    {
        public Command Unpair { get; set; }

		public PairInfoModel()
        {
			Title = Language.ResX.AppResources.BLE_Pairing;
			Exit = new Command(() => { LoadHomeView(); });
			Back = new Command(() => { _pageContainer.LoadContent(PageFactory.Instance.GetView<DevicesView>()); });
			Unpair = new Command(async () =>
			{
				// The stored record is deleted before disconnecting, and DevicesView then reloads
				// its paired list from storage.
				await device.Delete();
				await Helper.Disconnect(device);
				_pageContainer.LoadContent(PageFactory.Instance.GetView<DevicesView>());
			});
		}

		public override void Open(IPageContainer pageContainer, object page_data)
		{
			base.Open(pageContainer, page_data);
			device = (BLEDevice)page_data;
			// An empty property name tells bindings that every property changed.
			OnPropertyChanged(string.Empty);
		}

        #region Properties
		BLEDevice device;
		/// <summary>
		/// Last connection time stored as a timestamp, shown like "05 Mar 2021".
		/// </summary>
		public string LastConnectionDate { get { if (null == device) return ""; return device.LastConnectionTime.TimeStampToDateTime().ToString("dd MMM yyyy"); } }
		public string Name { get { if (null == device) return ""; return device.Name; } }
		public string DeviceName { get { if (null == device) return ""; return device.DeviceName; } }
		public string SerialNumber { get { if (null == device) return ""; return device.SerialNumber; } }
		public string LastUser { get { if (null == device) return ""; return device.LastUser; } }
        #endregion
    }
}
