using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

using Compliance.Interfaces;
using Compliance.ViewModels;
using Compliance.Data;
using ComplianceInterfaces;
using ComplianceLib.Views.Enforcer;
using Language.ResX;
using USBComms;

namespace ComplianceLib.ViewModels.Enforcer
{
    /// <summary>
    /// Shows the alarm state the Enforcer reported, with its active faults. Back and Exit return
    /// home.
    /// </summary>
    public class AlarmView : BaseViewWithBackModel
    {

        public AlarmView()
        {
            Title = AppResources.EnforcerAlarm;
            Exit = new Command(() => { LoadHomeView(true); });
            Back = new Command(() => { LoadHomeView(false); });
        }

        /// <summary>
        /// The alarm state comes from the last status the Enforcer reported, which is the one that
        /// opened this screen.
        /// </summary>
        public override void Open(IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            AlarmState = PingEnforcer.Instance.LastStatus.AlarmState;
            Faults = FaultMonitor.Instance.ActiveFaults.ToList<IEnforcerFault>();
            OnPropertyChanged(string.Empty);
        }

        public int AlarmState { get; private set; }

        public List<IEnforcerFault> Faults { get; private set; }

    }
}
