// Stand-in for the Syncfusion popup layout's Android renderer (SfPopupLayoutRenderer): the popup is a plain Xamarin.Forms view, so there is nothing to register.
namespace Syncfusion.XForms.Android.PopupLayout
{
    public class SfPopupLayoutRenderer
    {
        /// <summary>
        /// Accepts the platform's start-up call; no renderer is needed.
        /// </summary>
        public static void Init()
        {
        }
    }
}
