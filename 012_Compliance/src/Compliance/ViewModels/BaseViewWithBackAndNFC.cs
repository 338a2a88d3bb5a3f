/*
 * Base for back-button screens that can run an NFC exchange: a tap runs TapForNFC, whose NFCHelper
 * asks this object for messages and options and reports the result back to it. Subclasses override
 * PrepareNFCMessages, NFCClosed and NDEFMessage, and set the NDEF and lid flags before the tap.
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
    public class BaseViewWithBackAndNFC : BaseViewWithBackModel, INFCConsumer
    {
        private ImageSource _TapImage;

        public NFCHelper NFC { get; set; }

        public BaseViewWithBackAndNFC() : base()
        {
            NFC = new NFCHelper(this);
            TapImage = UIBits.ImageFactory.Instance.GetImage("UIBits.Assets.tap.png");
            TapForNFC = new Command(() =>
            {
                NFC.StartNFC();
            });
        }

        /// <summary>
        /// This empty default, with both NDEF flags false, makes StartNFC return without doing
        /// anything.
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
        /// <summary>
        /// When true, the callback for a closed popup is raised even in the lid state that would
        /// otherwise suppress it.
        /// </summary>
        public bool IgnoreLid { get; set; }
    }
}
