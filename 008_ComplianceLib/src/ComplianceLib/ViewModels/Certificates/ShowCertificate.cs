/*
 * Shows one calibration certificate PDF passed in as page data and lets the user share it. Open
 * opens the file as a stream bound to PdfStream, and Close or Share releases it. Back returns to
 * the certificate list when the certificate came from there; otherwise it opens the gas test page
 * on an enforcer or the menu elsewhere.
 */
using System;
using System.Collections.Generic;
using Compliance;
using Compliance.ViewModels;
using Xamarin.Forms;
using System.IO;

using ComplianceLib.ViewModels.CalAndBump;

namespace ComplianceLib.ViewModels.Certificates
{
    public class ShowCertificate : BaseViewWithBackModel
    {
        public Command Share { get; set; }

        public ShowCertificate()
        {
            Title = Language.ResX.AppResources.Calibration_Certificates;

            Exit = new Command(() => { LoadHomeView(true); });
            Back = new Command(() => {
                // FromList is set by the certificate list; passing true back keeps that list and
                // its selections.
                if (_certificate.FromList)
                {
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.Certificates.CalCertificates>(), true);
                    return;
                }
                // Otherwise goes home, then opens the gas test for the current device on an
                // enforcer, or pops up the menu for the access level.
                LoadHomeView(false);
                if (ComplianceData.Globals.IsEnforcer)
                {
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<Views.CalAndBump.GasTest>(), CommonDevice.Globals.CurrentDevice);
                    return;
                }
                List<ComplianceLib.ViewModels.Menu.MenuItem> menu = ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                _pageContainer.PopupContent(PageFactory.Instance.GetView<Views.Menu.MenuView>(), menu);
            });

            Share = new Command(async () => {
                // The open stream is closed before sharing by file path, and the cleared field
                // makes PdfStream return the blank document.
                if (_PdfStream!=null)
                {
                    _PdfStream.Close();
                    _PdfStream = null;
                }
                await Helpers.Share.ShareFile(_certificate.FilePath, Language.ResX.AppResources.Calibration_Certificates);
            });
        }

        Stream _PdfStream;

        public Stream PdfStream
        {
            get 
            {
                // When no stream is open, a blank built-in PDF is returned instead of null. This
                // makes the getter never null, so a null check on the getter always passes.
                if (_PdfStream==null)
                    return UIBits.ImageFactory.Instance.GetImageStream("UIBits.Assets.empty.pdf");
                return _PdfStream; 
            }
            set 
            { 
                SetProperty<Stream>(ref _PdfStream, value); 
            }
        }

        ComplianceInterfaces.CalCertificatesInfo _certificate;
        bool _isOpen;

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open (pageContainer, page_data);
            _isOpen = true;
            // Page data must be a CalCertificatesInfo or null; with null no file is opened.
            _certificate = (ComplianceInterfaces.CalCertificatesInfo)page_data;
            if (_certificate!=null)
            {
                PdfStream = File.Open(_certificate.FilePath, FileMode.Open);

            }

        }


        public override void Close()
        {
            _isOpen = false;
            base.Close();
            if (_PdfStream!=null)
            {
                _PdfStream.Close();
                // Cleared through the property so bindings are notified and switch to the blank
                // document.
                PdfStream = null;
            }
        }
    }
}
