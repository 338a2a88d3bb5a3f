/*
 * Posts JSON-serialized objects to paths under Globals.ComplianceURL and turns the JSON reply into
 * text or a typed object. Send<T> is the core blocking call, and SendAsync runs it on a pool
 * thread and swallows its failures. Send returns raw text and can be aborted through a token. Both
 * Send overloads log the request and the reply, unwrap string-encoded JSON through SanitizeResult,
 * and on any failure log it, reset the DNS refresh timeout and rethrow.
 */
using Microsoft.AppCenter.Crashes;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ComplianceCloud
{
	public class Communicator
	{
		#region Fields Privates

		#endregion

		#region Methods Privates

		/// <summary>
		/// A body that starts with a quote is treated as a JSON string literal and decoded once, so
		/// a quoted, escaped object becomes plain object text that can be parsed again; any other
		/// body passes through unchanged.
		/// </summary>
		private string SanitizeResult(string r)
		{
			if (r.Trim().StartsWith("\"")) r = JsonConvert.DeserializeObject<string>(r);

			return r;
		}

		#endregion

		#region Fields

		#endregion

		#region Constructors

		#endregion

		#region Delegates

		#endregion

		#region Methods

		/// <summary>
		/// Failures are reported to App Center and become default(T), so a reference-type result is
		/// null on any error and callers must check for null rather than catch.
		/// </summary>
		public Task<T> SendAsync<T>(string url, object data)
		{
			return Task.Run(() =>
			{
				try
				{
					return Send<T>(url, data);
				}
				catch (Exception ae)
				{
					Crashes.TrackError(ae);
				}
				return default(T);
			});
		}

		/// <summary>
		/// Unlike Send&lt;T&gt;, this returns the unwrapped reply text without parsing it into a
		/// type.
		/// </summary>
		public string Send(string url, object data, CancellationToken token = default)
		{
			try
			{
				var sendurl = Globals.ComplianceURL + url;
				var webRequest = (HttpWebRequest)WebRequest.Create(sendurl);
				token.Register(webRequest.Abort);
				webRequest.KeepAlive = false;
				webRequest.ProtocolVersion = HttpVersion.Version11;
				webRequest.Method = "POST";
				var str = JsonConvert.SerializeObject(data);
				ComplianceDebug.Log.Debug("Sending to " + sendurl);
				ComplianceDebug.Log.Debug(str);
				var bytes = Encoding.UTF8.GetBytes(str);
				webRequest.ContentType = "application/json";
				webRequest.Accept = "application/json";
				webRequest.ContentLength = bytes.Length;
				var stream = webRequest.GetRequestStream();
				stream.Write(bytes, 0, bytes.Length);
				stream.Close();
				// Abort stops only an asynchronous wait for the response.
				var webResponse = (HttpWebResponse)webRequest.GetResponseAsync().GetAwaiter().GetResult();
				var resultText = "";
				using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
				{
					resultText = streamReader.ReadToEnd();
				}
				resultText = SanitizeResult(resultText);
				ComplianceDebug.Log.Debug("Received " + resultText);
				return resultText;
			}
			catch (Exception e)
			{
				ComplianceDebug.Log.Error(e, "Send failed: " + e.Message);
				// Zero makes the next request resolve the host name again instead of reusing a
				// cached address.
				ServicePointManager.DnsRefreshTimeout = 0;
				throw e;
			}
		}
		public T Send<T>(string url, object data)
		{
			try
			{
				var sendurl = Globals.ComplianceURL + url;
				var webRequest = (HttpWebRequest)WebRequest.Create(sendurl);
				webRequest.KeepAlive = false;
				webRequest.ProtocolVersion = HttpVersion.Version11;
				webRequest.Method = "POST";
				var str = JsonConvert.SerializeObject(data);
				ComplianceDebug.Log.Debug("Sending to " + sendurl);
				ComplianceDebug.Log.Debug(str);
				var bytes = Encoding.UTF8.GetBytes(str);
				webRequest.ContentType = "application/json";
				webRequest.Accept = "application/json";
				webRequest.ContentLength = bytes.Length;
				var stream = webRequest.GetRequestStream();
				stream.Write(bytes, 0, bytes.Length);
				stream.Close();
				// GetResponse throws WebException for non-success status codes, so those also
				// reach the catch below.
				var webResponse = (HttpWebResponse)webRequest.GetResponse();
				var resultText = "";
				using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
				{
					resultText = streamReader.ReadToEnd();
				}
				resultText = SanitizeResult(resultText);
				ComplianceDebug.Log.Debug("Received " + resultText);
				return (T)JsonConvert.DeserializeObject(resultText, typeof(T));
			}
			catch (Exception e)
			{
				ComplianceDebug.Log.Error(e, "Send failed: " + e.Message);
				ServicePointManager.DnsRefreshTimeout = 0;
				throw e;
			}
		}

		#endregion
	}
}
