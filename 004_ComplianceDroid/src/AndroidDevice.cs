/*
 * Supplies a device identifier to shared code through the Xamarin.Forms dependency service by
 * reading the Android ID from secure settings with the application context's content resolver.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Compliance.Droid;
using ComplianceInterfaces;
using System.Text;

[assembly: Xamarin.Forms.Dependency(typeof(Compliance.Droid.AndroidDevice))]
namespace Compliance.Droid
{
    public class AndroidDevice : IPhone
    {
        public AndroidDevice()
        {
        }

        public string GetIdentifier()
        {
            return Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
        }
    }
}
