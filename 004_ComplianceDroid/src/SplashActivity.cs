/*
 * Launch screen that also receives upgrade files. It opens VIEW and SEND intents for content and
 * file URIs that match the application/vnd.upg type, any type, or a .upg path. Each resume reads
 * the current intent's display name, copies its data into memory and, for names ending in .upg,
 * hands the stream to UpgradeHelper.SaveUpgradeFile. It then starts MainActivity from a background
 * task. OnNewIntent swaps in a later intent so the next resume handles it.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using AndroidX.AppCompat.App;
using System.IO;
using Xamarin.Forms;
using System.Threading.Tasks;
using Environment = System.Environment;
using Upgrades;
using Android.Database;

namespace Compliance.Droid
{
    // NoHistory drops the splash from the back stack once MainActivity opens. SingleTop delivers a
    // repeat launch to OnNewIntent on the existing instance, and Exported lets other apps send it
    // files.
    [Activity(Theme = "@style/MyTheme.Splash", MainLauncher = true, NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, Exported = true, ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    
    //UPG association
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
                  DataHost = "*",
                  DataMimeTypes = new[] { "application/vnd.upg", "*/*" },
                  DataSchemes = new[] { "content","file" },
                  Icon = "@drawable/smalllogowhite",
                  Label = "LORNEVIK",
                  Priority = 50,
                  Categories = new[] {
                    Android.Content.Intent.CategoryDefault,
                    Android.Content.Intent.CategoryBrowsable
                  })]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
                  DataHost = "*",
                  DataMimeTypes = new[] { "*/*" },
                  DataPathPatterns = new[] { @".*\\.upg" },
                  DataSchemes = new[] { "file" },
                  Icon = "@drawable/smalllogowhite",
                  Label = "LORNEVIK",
                  Priority = 50,
                  Categories = new[] {
                    Android.Content.Intent.CategoryDefault,
                    Android.Content.Intent.CategoryBrowsable
                  })]
    [IntentFilter(new[] { Android.Content.Intent.ActionView },
                  DataHost = "*",
                  DataMimeTypes = new[] { "*/*" },
                  DataPathPatterns = new[] { @".*\\.upg" },
                  DataSchemes = new[] { "file" },
                  Icon = "@drawable/smalllogowhite",
                  Label = "LORNEVIK",
                  Priority = 50,
                  Categories = new[] {
                    Android.Content.Intent.CategoryDefault,
                    Android.Content.Intent.CategoryBrowsable
                  })]
    
    [IntentFilter(new[] { Android.Content.Intent.ActionSend },
                  DataHost = "*",
                  DataMimeTypes = new[] { "application/vnd.upg", "*/*" },
                  DataSchemes = new[] { "content","file" },
                  Icon = "@drawable/smalllogowhite",
                  Label = "LORNEVIK",
                  Priority = 50,
                  Categories = new[] {
                    Android.Content.Intent.CategoryDefault,
                    Android.Content.Intent.CategoryBrowsable
                  })]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend },
                  DataHost = "*",
                  DataMimeTypes = new[] { "*/*" },
                  DataPathPatterns = new[] { @".*\\.upg" },
                  DataSchemes = new[] { "file" },
                  Icon = "@drawable/smalllogowhite",
                  Label = "LORNEVIK",
                  Priority = 50,
                  Categories = new[] {
                    Android.Content.Intent.CategoryDefault,
                    Android.Content.Intent.CategoryBrowsable
                  })]
    [IntentFilter(new[] { Android.Content.Intent.ActionSend },
                  DataHost = "*",
                  DataMimeTypes = new[] { "*/*" },
                  DataPathPatterns = new[] { @".*\\.upg" },
                  DataSchemes = new[] { "file" },
                  Icon = "@drawable/smalllogowhite",
                  Label = "LORNEVIK",
                  Priority = 50,
                  Categories = new[] {
                    Android.Content.Intent.CategoryDefault,
                    Android.Content.Intent.CategoryBrowsable
                  })]
    public class SplashActivity : AppCompatActivity
    {
        static readonly string TAG = "X:" + typeof(SplashActivity).Name;

        public override void OnCreate(Bundle savedInstanceState, PersistableBundle persistentState)
        {
            base.OnCreate(savedInstanceState, persistentState);
            Log.Debug(TAG, "SplashActivity.OnCreate");
            // Passes the launch intent through HandleIntent, the same routine OnResume calls.
            HandleIntent(Intent);

        }

        // Under SingleTop a new intent reaches the existing instance here. Storing it in Intent
        // makes the following OnResume handle it instead of the first one.
        protected override void OnNewIntent(Android.Content.Intent intent)
        {
            Log.Debug(TAG, "OnNewIntent ");
            Intent = intent;
            base.OnNewIntent(intent);
        }

        // Looks up the file's display name, then reads the whole stream into memory before
        // checking the extension. Example: a shared file named fw.upg is saved through
        // UpgradeHelper, while notes.txt is read and dropped. Missing data, a null cursor or a
        // failed read all end in the catch and are only logged.
        private void HandleIntent(Intent intent)
        {
            Log.Debug(TAG, "Handling Intent ");
            if (intent == null)
            {
                Log.Debug(TAG, "Null Intent ");
                return;
            }
            // This logs the activity's Intent property, which OnNewIntent keeps equal to the
            // parameter.
            Log.Debug(TAG, "Intent "+Intent.Action);
            try
            {
                if (intent.Action == Android.Content.Intent.ActionView ||
                    intent.Action == Android.Content.Intent.ActionSend)
                {
                    using ICursor cursor = ContentResolver.Query(intent.Data, null, null, null);
                    // Stays empty when the cursor has no _display_name column, and then nothing is
                    // saved.
                    string fileName = "";
                    // Only the first row is read; on an empty result GetString throws, and the
                    // catch logs it.
                    cursor.MoveToFirst();
                    for (int i = 0; i < cursor.ColumnCount; i++)
                    {
                        string name = cursor.GetColumnName(i);
                        if ("_display_name".Equals(name))
                        {
                            fileName = cursor.GetString(i);
                            break;
                        }

                    }
                    using Stream aStream = ContentResolver.OpenInputStream(intent.Data);
                    var ms = new MemoryStream();
                    aStream.CopyTo(ms);
                    //UPG File
                    if (fileName.EndsWith(".upg"))
                    {
                        // EndsWith here is case-sensitive, so a name ending in .UPG is not saved.
                        UpgradeHelper upgradeHelper = new UpgradeHelper();
                        upgradeHelper.SaveUpgradeFile(ms);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(TAG, "Intent Exception "+ex.Message);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            HandleIntent(Intent);

            // SimulateStartup is async void, so this Task completes at its first await, not when
            // MainActivity starts.
            Task startupWork = new Task(() => { SimulateStartup(); });
            startupWork.Start();
        }

        // Back is ignored so the splash cannot be dismissed before MainActivity starts.
        public override void OnBackPressed() { }

        // Waits 1 ms, then starts MainActivity; the application context in the Intent only names
        // the target class.
        async void SimulateStartup()
        {
            Log.Debug(TAG, "Performing some startup work that takes a bit of time.");
            await Task.Delay(1); // Simulate a bit of startup work.
            Log.Debug(TAG, "Startup work is finished - starting MainActivity.");

            StartActivity(new Intent(Android.App.Application.Context, typeof(MainActivity)));
        }
    }
}
