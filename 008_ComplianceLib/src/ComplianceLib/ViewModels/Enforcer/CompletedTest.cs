/*
 * Holds the outcome of one diagnostic test for display: a label, two pump current readings and a
 * vacuum pressure, plus status, result text and result colours. Only the status, result and colour
 * properties go through SetProperty, so only those notify bound views when they change after
 * binding.
 */
using System;
using Compliance.ViewModels;
using Xamarin.Forms;
namespace ComplianceLib.ViewModels.Enforcer
{
    public class CompletedTest : BaseModel
    {
        public string Label { get; set; }
        /// <summary>
        /// Both pump currents are unsigned 16-bit values, so they range from 0 to 65535.
        /// </summary>
        public UInt16 PumpCurrent { get; set; }
        public UInt16 PumpCurrent2 { get; set; }
        public double VACPressure { get; set; }
        private string _Status;
        public string Status {
            get => _Status;
            set => SetProperty(ref _Status, value);
        }
        private string _Status2;
        public string Status2 {
            get => _Status2;
            set => SetProperty(ref _Status2, value);
        }
        private string _Result;
        public string Result {
            get => _Result;
            set => SetProperty(ref _Result, value);
        }
        private Color _ResultTextColour;
        public Color ResultTextColour {
            get => _ResultTextColour;
            set => SetProperty(ref _ResultTextColour, value);
        }
        private Color _ResultBackgroundColour;
        public Color ResultBackgroundColour {
            get => _ResultBackgroundColour;
            set => SetProperty(ref _ResultBackgroundColour, value);
        }
    }
}
