/*
 * Builds its own alarm test view model, binds the XAML to it, and passes the page container's open
 * and close calls straight through to that model.
 */
namespace ComplianceLib.Views.CalAndBump
{
using System;
using System.CodeDom.Compiler;

public partial class AlarmTest : Xamarin.Forms.ContentView, Compliance.Interfaces.IPage
    {
        /// <summary>
        /// Assigning a new model later does not rebind, so the XAML stays bound to the
        /// constructor's instance.
        /// </summary>
        public ViewModels.CalAndBump.AlarmTest Model { get; set; }

        public AlarmTest()
        {
            InitializeComponent();
            Model = new ViewModels.CalAndBump.AlarmTest();
            BindingContext = Model;
        }

        public void Close()
        {
            Model.Close();
        }

        public void Open(Compliance.Interfaces.IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
        }
    }
}
