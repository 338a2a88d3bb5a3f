/*
 * Posts log objects as JSON to Globals.ServerURL through one HttpClient and reports the outcome as
 * a bool instead of throwing. SendLog drops null items and offline states, serializes the item,
 * and hands the text to SendItem, which performs the post.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ComplianceCloud
{
	public class Dockster
	{
		private HttpClient client;
		private Uri url;
		public Dockster()
		{
			client = new HttpClient();
			// ServerURL is read only here, so later changes are not seen by this instance; with no
			// URL, url stays null and the exception it causes in SendItem is caught and returned
			// as false.
			IsEnabled = !String.IsNullOrEmpty(Globals.ServerURL);
			if (IsEnabled)
			{
				url = new Uri(Globals.ServerURL);
			}
		}

		private bool IsEnabled
		{
			get;
			set;
		}

		private bool IsConnected
		{
			// Only full Internet access counts, so local or constrained access makes SendLog
			// return false without trying.
			get => Connectivity.NetworkAccess == NetworkAccess.Internet;
		}

		public async Task<bool> SendLog(object item)
		{
			if(item == null || !IsConnected)
			{
				return false;
			}
			try
			{
				// Members that are null or at their default, such as 0 or false, are left out of
				// the JSON.
				var settings = new Newtonsoft.Json.JsonSerializerSettings
				{
					NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
					DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore
				};
				var json = Newtonsoft.Json.JsonConvert.SerializeObject(item, settings);
				return await SendItem(json);
			}
			catch(Exception e)
			{
				ComplianceDebug.Log.Error("SendLiveLog exception " + e.Message);

			}
			return false;
		}

		private async Task<bool> SendItem(string json)
		{
			try
			{
				ComplianceDebug.Log.Debug("Senditem to " + url.ToString());
				var response = await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
				
				ComplianceDebug.Log.Debug("Senditem response " + response.IsSuccessStatusCode.ToString());
				ComplianceDebug.Log.Debug(await response.Content.ReadAsStringAsync());
				return response.IsSuccessStatusCode;
			}
			catch (Exception e)
			{
				ComplianceDebug.Log.Error("Senditem exception " + e.Message);

			}
			return false;
		}
	}
}
