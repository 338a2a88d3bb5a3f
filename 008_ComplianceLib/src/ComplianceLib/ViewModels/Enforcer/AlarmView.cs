using Xamarin.Forms;

using Compliance.Interfaces;
using Compliance.ViewModels;
using Compliance.Data;
using ComplianceLib.Views.Enforcer;

namespace ComplianceLib.ViewModels.Enforcer
{
    /// <summary>
    /// Back-navigable page model with no state or commands of its own.
    /// </summary>
    public class AlarmView : BaseViewWithBackModel
    {

        public AlarmView()
        {

        }

    }
}
