/*
 * Wraps the Xamarin.Essentials share sheet for one file or several. Any exception is logged and
 * swallowed, so callers never see a share failure and cannot tell whether sharing happened.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ComplianceLib.Helpers
{
	public class Share
	{
		public static async Task ShareFile(string path, string title)
		{

			try {
				var request = new ShareFileRequest {
					Title = title,
					File = new Xamarin.Essentials.ShareFile (path)
				};

				// Awaits the platform share request. An invalid path or a platform error ends in
				// the catch below.
				await Xamarin.Essentials.Share.RequestAsync (request);
			} catch (Exception Ex) {
				ComplianceDebug.Log.Error ("Share exception " + Ex.Message, "ShareFile", "/Users/devuser/Projects/watchgas/ComplianceLib/Helpers/Share.cs",29);

			}

		}

		/// <summary>
		/// Each path becomes a ShareFile, kept in order. An empty array sends an empty list, and a
		/// null array throws in the loop and is caught and logged.
		/// </summary>
		public static async Task ShareFiles(string[] path, string title)
		{

			try {
				List<Xamarin.Essentials.ShareFile> s = new List <Xamarin.Essentials.ShareFile>();

				foreach (string p in path) {
					s.Add(new Xamarin.Essentials.ShareFile (p));
				}

				var request = new ShareMultipleFilesRequest {
					Title = title,
					Files = s
				};

				await Xamarin.Essentials.Share.RequestAsync (request);
			} catch (Exception Ex) {
				ComplianceDebug.Log.Error ("Share exception " + Ex.Message, "ShareFiles", "/Users/devuser/Projects/watchgas/ComplianceLib/Helpers/Share.cs",59);

			}

		}
	}
}
