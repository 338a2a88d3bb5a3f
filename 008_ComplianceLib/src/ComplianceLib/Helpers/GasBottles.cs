/*
 * Helpers over stored gas bottles. One records the soonest expiry date among all bottles in
 * Globals.GasExpiryDate. The other checks that at least one bottle exists and, if none does,
 * offers to open the bottle editor.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Compliance;
using Compliance.Data;
using Compliance.Interfaces;
using ComplianceCloud;
using ComplianceLib.Views.Common;
using Language.ResX;
using UIBits.Controls;

namespace ComplianceLib.Helpers
{
	public class GasBottles
	{
		public GasBottles()
		{

		}

		/// <summary>
		/// Being async void, callers cannot await it, and Globals is updated only after loading
		/// finishes. With no bottles the date stays DateTime.MaxValue. Of two bottles, the earlier
		/// expiry wins.
		/// </summary>
		public static async void SetEarliestExpiryDate()
		{
			List < GasBottle > lst = await GasBottle.LoadAll ();

			DateTime d = DateTime.MaxValue;

			foreach (GasBottle g in lst) {
				DateTime be = g.ExpireDate;
				if (be < d) {
					d = be;
				}
			}

			Globals.GasExpiryDate = d;
		}

		public static async Task<bool> CheckGasBottlesDefined (string title, IPageContainer pageContainer, object page_data = null)
		{
			// Returns false at once while the yes/no alert is still showing. Yes later loads the
			// editor with page_data, and No does nothing.
			if (await GasBottle.CountAll () == 0) {
                AlertPopup.ShowAlertYesNo (title, AppResources.NoGasBottlesDefined, 0,
				() => {
                    // No
                }, () => {
                    // Yes
                    pageContainer.LoadContent(PageFactory.Instance.GetView<GasBottleEditorView> (), page_data);
                });

                return false;

			}

		    return true;
		}
	}
}
