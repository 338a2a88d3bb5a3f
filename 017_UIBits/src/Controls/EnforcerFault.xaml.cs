/*
 * A popup that lists the Enforcer's fault log (each fault with its detail). Show opens one at a
 * time; while it is open the list follows the log. Clear empties the log, Close removes the popup.
 */
using System;
using ComplianceInterfaces;
using Rg.Plugins.Popup.Services;

namespace UIBits.Controls
{
    public partial class EnforcerFault : Rg.Plugins.Popup.Pages.PopupPage
    {
        private static EnforcerFault _shown;

        private readonly IEnforcerFaultProvider _provider;

        public EnforcerFault(IEnforcerFaultProvider provider)
        {
            InitializeComponent();
            _provider = provider;
            BindingContext = provider;
        }

        /// <summary>
        /// Each new fault calls this; the open popup already shows it, so no second one is pushed.
        /// </summary>
        public static void Show(IEnforcerFaultProvider provider)
        {
            if (_shown != null)
                return;
            _shown = new EnforcerFault(provider);
            PopupNavigation.Instance.PushAsync(_shown);
        }

        private void btnClear_Clicked(object sender, EventArgs e)
        {
            _provider.ClearFaults();
        }

        private async void btnClose_Clicked(object sender, EventArgs e)
        {
            _shown = null;
            await PopupNavigation.Instance.RemovePageAsync(this);
        }
    }
}
