using System;
using System.Reflection;
using Android.OS;
using Xamarin.Forms;

namespace Compliance.Tests
{
    /// <summary>Xamarin.Forms on the Android host stand-in, for UI tests: Init once, then run the main loop.</summary>
    public static class FormsHost
    {
        static bool _ready;

        /// <summary>
        /// Sets Xamarin.Forms up once, and makes the calling thread its main thread (the loop's
        /// thread), so that bindings and events apply at once as on the app's UI thread.
        /// </summary>
        public static void Init()
        {
            if (!_ready)
            {
                // As the host does, the head's assembly is loaded first, so DependencyService finds its services.
                Assembly.Load("Compliance.Droid");
                Forms.Init(new Android.App.Activity(), null);
                _ready = true;
            }
            MainLoop.RunUntil(() => true, TimeSpan.Zero);
        }

        /// <summary>Runs posted work, timers and animations until done() holds; false if it never does within the time.</summary>
        public static bool RunUntil(Func<bool> done, double seconds = 5) => MainLoop.RunUntil(done, TimeSpan.FromSeconds(seconds));
    }
}
