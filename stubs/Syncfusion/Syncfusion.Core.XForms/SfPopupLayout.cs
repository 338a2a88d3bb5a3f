// Stand-in for the Syncfusion popup layout (SfPopupLayout, PopupView, PopupStyle, AnimationMode, AnimationEasing): shows PopupView as a modal page over the main page.
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.XForms.PopupLayout
{
    /// <summary>
    /// Show opens the popup: the PopupView, framed in PopupStyle's border, is pushed as a modal
    /// page on the application's main page. Setting IsOpen to false takes it off again.
    /// </summary>
    public class SfPopupLayout : ContentView
    {
        public static readonly BindableProperty IsOpenProperty =
            BindableProperty.Create(nameof(IsOpen), typeof(bool), typeof(SfPopupLayout), false, BindingMode.TwoWay, propertyChanged: OnIsOpenChanged);

        private readonly ContentPage _popupPage;

        public SfPopupLayout()
        {
            PopupView = new PopupView();
            _popupPage = new ContentPage { Content = PopupView };
        }

        public PopupView PopupView { get; }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public void Show(bool isFullScreen)
        {
            PopupView.IsFullScreen = isFullScreen;
            IsOpen = true;
        }

        private static void OnIsOpenChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfPopupLayout layout = (SfPopupLayout)bindable;
            INavigation navigation = Application.Current.MainPage.Navigation;
            if ((bool)newValue)
            {
                layout._popupPage.BackgroundColor = layout.PopupView.PopupStyle.BorderColor;
                layout._popupPage.Padding = layout.PopupView.PopupStyle.BorderThickness;
                navigation.PushModalAsync(layout._popupPage, false);
            }
            else if (navigation.ModalStack.LastOrDefault() == layout._popupPage)
            {
                navigation.PopModalAsync(false);
            }
        }
    }

    /// <summary>
    /// The popup's body: shows the view that ContentTemplate makes. The header, footer, close
    /// button and animation settings are kept as given; none is drawn or run here.
    /// </summary>
    public class PopupView : ContentView
    {
        public static readonly BindableProperty ContentTemplateProperty =
            BindableProperty.Create(nameof(ContentTemplate), typeof(DataTemplate), typeof(PopupView), null,
                propertyChanged: (b, o, n) => ((PopupView)b).Content = (View)((DataTemplate)n)?.CreateContent());

        public PopupView()
        {
            PopupStyle = new PopupStyle();
        }

        public DataTemplate ContentTemplate
        {
            get { return (DataTemplate)GetValue(ContentTemplateProperty); }
            set { SetValue(ContentTemplateProperty, value); }
        }

        public PopupStyle PopupStyle { get; }

        public bool ShowHeader { get; set; }

        public bool ShowFooter { get; set; }

        public bool ShowCloseButton { get; set; }

        public bool IsFullScreen { get; set; }

        public AnimationMode AnimationMode { get; set; }

        public int AnimationDuration { get; set; }

        public AnimationEasing AnimationEasing { get; set; }
    }

    /// <summary>
    /// The border drawn round the popup.
    /// </summary>
    public class PopupStyle
    {
        public Color BorderColor { get; set; }

        public double BorderThickness { get; set; }
    }

    public enum AnimationMode
    {
        SlideOnLeft
    }

    public enum AnimationEasing
    {
        SinOut
    }
}
