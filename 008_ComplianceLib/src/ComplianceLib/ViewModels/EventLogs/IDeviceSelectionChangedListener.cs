/*
 * Declares a callback that receives the SelectableDevice whose selection changed.
 */
namespace ComplianceLib.ViewModels.EventLogs
{
    public interface IDeviceSelectionChangedListener
    {
        void SelectionChanged(SelectableDevice d);
    }
}
