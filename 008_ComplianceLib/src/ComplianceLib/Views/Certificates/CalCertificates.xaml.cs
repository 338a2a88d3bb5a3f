/*
 * Lists certificates in a data grid bound to a CalCertificates view model; the view also acts as
 * the grid's column-width source, giving the column sizer a weight for each column name.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ComplianceLib.ViewModels.Certificates;
using Compliance.ViewModels;
using Compliance.Interfaces;
using ComplianceLib.ViewModels;
using ComplianceInterfaces;

namespace ComplianceLib.Views.Certificates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CalCertificates : ContentView, IPage, IColumnWidthProvider
    {
        public CalCertificates()
        {
            InitializeComponent();
            Model = new ComplianceLib.ViewModels.Certificates.CalCertificates();
            this.BindingContext = Model;

            // The sizer receives this view as its IColumnWidthProvider, so it can call GetRatio.
            dataGrid.GridColumnSizer = new EventFileListColumnSizer(dataGrid,this);
        }

        public ComplianceLib.ViewModels.Certificates.CalCertificates Model { get; set; }

        #region IPage

        public void Close()
        {
            Model.Close();
        }

        public void Open(IPageContainer pageContainer, object page_data)
        {
            Model.Open(pageContainer, page_data);
        }

        #endregion IPage

        /// <summary>
        /// Matching is exact and case-sensitive: Date and DeviceName give 2, SerialNumber gives 3,
        /// and any other name, including null, falls through to 1.
        /// </summary>
        public int GetRatio(string columnname)
        {
            switch (columnname)
            {
                case "Date":
                    return 2;
                case "DeviceName":
                    return 2;
                case "SerialNumber":
                    return 3;
                default:
                    return 1;
            }
        }
    }
}
