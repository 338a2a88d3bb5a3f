/*
 * Shows a gas bottle's state from a view model that the owner assigns. Unlike the other screens,
 * it creates no model itself and has no Open or Close.
 */
namespace ComplianceLib.Views.CalAndBump
{
    public partial class GasBottleState : Xamarin.Forms.ContentView
    {
        private ViewModels.CalAndBump.GasBottleState _Model;
        public ViewModels.CalAndBump.GasBottleState Model { 
            get { return _Model; }
            set
            {
                _Model = value;
                // Each assignment rebinds the XAML to the new model.
                BindingContext = _Model;
            }
        }

        public GasBottleState()
        {
            InitializeComponent();
        }
    }
}
