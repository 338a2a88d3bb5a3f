/*
 * Hides or shows the soft keyboard for shared code through the Xamarin.Forms dependency service.
 * Both methods act only when Forms.Context is an Activity and the input method service is
 * available; otherwise they do nothing.
 */
using Android.Content;
using Android.Views.InputMethods;
using Compliance.Droid;
using ComplianceInterfaces;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(Compliance.Droid.KeyboardHelper))]
namespace Compliance.Droid
{
    public class KeyboardHelper : IKeyboardHelper
    {

        public void HideKeyboard()
        {
            var context = Xamarin.Forms.Forms.Context;
            var inputMethodManager = context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            if (inputMethodManager != null && context is Android.App.Activity)
            {
                var activity = context as Android.App.Activity;
                var token = activity.CurrentFocus?.WindowToken;
                inputMethodManager.HideSoftInputFromWindow(token, HideSoftInputFlags.None);
                // Clearing focus from the window's root view takes focus off the edited control
                // once the keyboard is hidden.
                activity.Window.DecorView.ClearFocus();
            }
        }

        public void ShowKeyboard()
        {
            var context = Xamarin.Forms.Forms.Context;
            var inputMethodManager = context.GetSystemService(Context.InputMethodService) as InputMethodManager;
            if (inputMethodManager != null && context is Android.App.Activity)
            {
                var activity = context as Android.App.Activity;
                var token = activity.CurrentFocus?.WindowToken;
                // Forced asks the input method to show the keyboard for whichever view currently
                // has focus.
                inputMethodManager.ShowSoftInput(activity.CurrentFocus, ShowFlags.Forced);
            }

        }

    }
}
