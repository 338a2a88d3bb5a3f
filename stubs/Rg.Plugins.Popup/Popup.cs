// Stands in for Rg.Plugins.Popup (the Android set-up call).
namespace Rg.Plugins.Popup
{
    public static class Popup
    {
        /// <summary>
        /// Called by the Android activity at start; the popup stack here needs no platform set-up.
        /// </summary>
        public static void Init(object activity)
        {
        }
    }
}
