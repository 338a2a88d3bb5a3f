/*
 * Displays one certificate as a PDF: the view model is opened first, then its PdfStream, if any,
 * is loaded into the pdfViewer control, which is unloaded again on Close.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ComplianceLib.ViewModels.Certificates;
using Compliance.ViewModels;
using Compliance.Interfaces;

namespace ComplianceLib.Views.Certificates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShowCertificate : ContentView, IPage
    {
        public ShowCertificate()
        {
            InitializeComponent();
            Model = new ComplianceLib.ViewModels.Certificates.ShowCertificate();
            this.BindingContext = Model;
        }

        public ComplianceLib.ViewModels.Certificates.ShowCertificate Model { get; set; }

        #region IPage

        public void Close()
        {
            // Unloads the viewer before closing the model that supplied its stream.
            pdfViewer.Unload();
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);

            var pdfStream = Model.PdfStream;
            // With no stream, the viewer stays empty.
            if (pdfStream != null)
            {
                pdfViewer.LoadDocument(pdfStream);
            }
        }

        #endregion
    }
}
