// Stands in for Acr.UserDialogs.UserDialogs: Init keeps the activity that dialogs would be shown over; the project shows none through it.
using System;
using Android.App;

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        static Activity _activity;

        public static void Init(Activity activity)
        {
            _activity = activity ?? throw new ArgumentNullException(nameof(activity));
        }
    }
}
