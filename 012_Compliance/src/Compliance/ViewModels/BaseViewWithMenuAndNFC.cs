/*
 * Base for menu-button screens, with the same NFC hooks as the back-button variant: TapForNFC
 * starts an NFCHelper exchange that takes its messages and its NDEF and lid options from this
 * object. Subclasses override the virtual callbacks to supply messages and to handle the result or
 * a failure.
 */
using CommonComms;
using NFCComms;
using UIBits.Controls;
using Xamarin.Forms;
using USBComms;
using CommonDevice;
using ComplianceData;
using System.Collections.Generic;
using ComplianceInterfaces;

namespace Compliance.ViewModels
{
    using Data;

    public class BaseViewWithMenuAndNFC : BaseViewWithMenuModel, INFCConsumer
    {
        private ImageSource _TapImage;

        public NFCHelper NFC { get; set; }

        public BaseViewWithMenuAndNFC() : base()
        {
            NFC = new NFCHelper(this);
            TapImage = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.tap.png");
            TapForNFC = new Command(() =>
            {
                NFC.StartNFC();
            });
        }

        /// <summary>
        /// This empty default list, with both NDEF flags false, leaves StartNFC nothing to do, so
        /// it returns at once.
        /// </summary>
        public virtual List<ICommsMessage> PrepareNFCMessages()
        {
            return new List<ICommsMessage>();
        }

        public virtual void NFCClosed(ICommsMessage failMessage)
        {
        }

        public virtual void NDEFMessage(string message)
        {
        }

        public Command TapForNFC { get; set; }

        public ImageSource TapImage
        {
            get { return _TapImage; }
            set
            {
                SetProperty(ref _TapImage, value);
            }
        }

        public bool ReadNDEF { get; set; }
        public bool WriteNDEF { get; set; }
        public string NDEFToWrite { get; set; }
        public bool IgnoreLid { get; set; }
    }
}
