/*
 * Plain settable record pairing zero and fresh-air flags with a BumpControl outcome and the
 * selected GasBottle.
 */
using CommonComms;
using Compliance.Data;

namespace CommonDevice
{
    public class CalBumpResult
    {
        public bool IsZero { get; set; }
        public bool IsFreshAir { get; set; }
        public BumpControl Result { get; set; }
        public GasBottle SelectedBottle { get; set; }
    }
}
