using Xamarin.Forms;

namespace UIBits.Effects
{
    /// <summary>
    /// Entry effect that routes to the platform's PlainEntryGroup.PlainEntryEffect.
    /// </summary>
    public class PlainEntry : RoutingEffect
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PlainEntry() : base("PlainEntryGroup.PlainEntryEffect")
        {
        }
    }
}
