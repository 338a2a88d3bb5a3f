/*
 * Port settings screen bound to its own view model, which handles opening and closing. While
 * either of its two choice lists is open, the matching bottle's LED flashes white. Closing that
 * list turns the LED off, so the light shows which bottle the open list concerns.
 */
using System;
using Compliance.Interfaces;
using Compliance.ViewModels;
using UIBits;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ComplianceLib.ViewModels.Enforcer;

namespace ComplianceLib.Views.Enforcer
{
    public partial class PortSetting : ContentView, IPage
    {
        public ComplianceLib.ViewModels.Enforcer.PortSetting Model { get; set; }

        public PortSetting()
        {
            this.InitializeComponent();

            Model = new ComplianceLib.ViewModels.Enforcer.PortSetting();

            // The binding context is set once here, so assigning Model later does not change what
            // the controls bind to.
            this.BindingContext = Model;
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        public void Close()
        {
            Model.Close();
        }

        private void SfComboBox1_DropDownOpen(object sender, EventArgs e)
        {
            // List 1 maps to bottle 1, and the Closed handler below is the only place that turns
            // this LED off.
            USBComms.LEDController.Instance.SetBottleLED(1, USBComms.LEDController.LEDColours.White, USBComms.LEDController.LEDStates.Flash1);
        }

        private void SfComboBox1_DropDownClosed(object sender, EventArgs e)
        {
            USBComms.LEDController.Instance.SetBottleLED(1, USBComms.LEDController.LEDColours.Off, USBComms.LEDController.LEDStates.Normal);
        }

        private void SfComboBox2_DropDownOpen(object sender, EventArgs e)
        {
            // Same pairing for list 2 and bottle 2.
            USBComms.LEDController.Instance.SetBottleLED(2, USBComms.LEDController.LEDColours.White, USBComms.LEDController.LEDStates.Flash1);
        }

        private void SfComboBox2_DropDownClosed(object sender, EventArgs e)
        {
            USBComms.LEDController.Instance.SetBottleLED(2, USBComms.LEDController.LEDColours.Off, USBComms.LEDController.LEDStates.Normal);
        }
    }
}
