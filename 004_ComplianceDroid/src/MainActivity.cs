/*
 * Hosts a Xamarin.Forms app on Android and wires NFC, USB serial and screen brightness into the
 * shared code through DependencyService. OnCreate sets up a fullscreen window, starts the popup,
 * dialog and Forms libraries, and registers an ST25 object and a PermissionChecker as singletons.
 * It also gives the SerialComms watcher the UsbManager and then scans for a USB serial port. NFC
 * tags arrive two ways, through reader mode via NFCCallback and through intents handled in
 * OnResume, and both store the resolved TagInfo on the same ST25. AndroidBrightnessService changes
 * the window of the static MainActivity.Instance, so it needs OnCreate to have run first.
 */
using System;
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Nfc;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;

using Xamarin.Forms.Platform.Android;
using Xamarin.Essentials;
using Syncfusion.XForms.Android.PopupLayout;

using Xamarin.Forms;

using Rg.Plugins.Popup;
using AndroidX.Core.Content;
using NFCComms;
using Android.Hardware.Usb;
using Hoho.Android.UsbSerial.Extensions;
using Android.Util;
using Acr.UserDialogs;
using ComplianceInterfaces;
using AndroidX.Core.App;
using System.Threading.Tasks;
using Hoho.Android.UsbSerial.Driver;

using ComplianceDebug;

[assembly: Dependency(typeof(Compliance.Droid.AndroidBrightnessService))]

namespace Compliance.Droid
{
    public class AndroidBrightnessService : IBrightnessService
    {

        /// <summary>
        /// Holds the window brightness captured by the most recent SetBrightness call. It is
        /// static, so every instance of the service shares it, and it stays null until
        /// SetBrightness runs, which makes ResetBrightness a no-op before then.
        /// </summary>
        static float? _brightness ;

        /// <summary>
        /// Null means no state has been applied yet, so the first SetOnBattery call always acts.
        /// </summary>
        bool? batteryState = null;
        public void SetOnBattery(bool onbattery)
        {
            // Repeated calls with the same state return here. Without this check, calling
            // SetOnBattery(true) twice would run SetBrightness again and save 0.2 as the value to
            // restore, so going back to mains power would leave the screen dim.
            if (batteryState != null && batteryState == onbattery)
                return;
            batteryState = onbattery;
            if (onbattery)
                SetBrightness(0.2f);  // Set screen to 20% brightness
            else
                ResetBrightness();
        }

        public void ResetBrightness()
        {
            // The saved value is not cleared afterward, so a second reset applies the same value
            // again.
            if (_brightness != null)
            {
                var aMainActivity = (Activity)MainActivity.Instance;
                var attributesWindow = aMainActivity.Window;
                // The attributes are copied into a fresh params object and assigned back, because
                // assigning Window.Attributes is what applies the change.
                var attributes = new WindowManagerLayoutParams();
                attributes.CopyFrom(attributesWindow.Attributes);
                   attributes.ScreenBrightness = (float)_brightness;
                attributesWindow.Attributes = attributes;
            }

        }

        public void SetBrightness(float brightness)
        {
            var aMainActivity = (Activity)MainActivity.Instance;

            var attributesWindow = aMainActivity.Window;
            var attributes = new WindowManagerLayoutParams();
            attributes.CopyFrom(attributesWindow.Attributes);
            // The value is overwritten on every call, so only the brightness from just before the
            // latest call can be restored. A saved value of -1 means the window followed the
            // system brightness setting.
            _brightness = attributes.ScreenBrightness;  // save for later
            attributes.ScreenBrightness = brightness;
            attributesWindow.Attributes = attributes;
            
        }
    }

    /// <summary>
    /// SingleTask sends later intents to the running instance through OnNewIntent instead of
    /// starting a new one. The USB filter and the device_filter metadata let a matching attached
    /// device launch or reach this activity.
    /// </summary>
    [Activity(ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation,
        LaunchMode = Android.Content.PM.LaunchMode.SingleTask,
        ScreenOrientation = ScreenOrientation.Landscape,
        Label = "@string/app_name",
        MainLauncher = false)]
    [IntentFilter(new[] { "android.hardware.usb.action.USB_DEVICE_ATTACHED" })]
    [MetaData("android.hardware.usb.action.USB_DEVICE_ATTACHED",
              Resource = "@xml/device_filter")]
    public class MainActivity : FormsAppCompatActivity
    {
        
        

        NfcAdapter NFCAdapter = null;
        // Reopens this activity with SingleTop for NFC foreground dispatch, so tag intents come
        // back through OnNewIntent.
        PendingIntent mPendingIntent = null;
        ST25 _st25 = null;
        UsbManager usbManager;

        BroadcastReceiver detachedReceiver;
        BroadcastReceiver attachedReceiver;
        // Comes from DependencyService in OnCreate, and PopulateListAsync assigns its port.
        SerialComms _watcher;

        PermissionChecker _permissions;

        private NFCCallback nFCCallback;




        // Set in OnCreate; AndroidBrightnessService reaches the window through it.
        public static MainActivity Instance { get; set; }

        // OnCreate is async void and awaits the USB scan before registering the attach and detach
        // receivers. Until that scan finishes, no receiver is registered.
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Instance = this;
            Window.AddFlags(WindowManagerFlags.Fullscreen);
            Window.ClearFlags(WindowManagerFlags.ForceNotFullscreen);
            Window.DecorView.SystemUiVisibility = (StatusBarVisibility)(SystemUiFlags.HideNavigation | SystemUiFlags.Fullscreen);
            Rg.Plugins.Popup.Popup.Init(this);
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            SfPopupLayoutRenderer.Init();
            usbManager = GetSystemService(UsbService) as UsbManager;

            Acr.UserDialogs.UserDialogs.Init(this);


            // Creates the adapter and ST25 before DependencyService lookups and LoadApplication,
            // so shared code can resolve IST25Communicator.
            if (_st25 == null || NFCAdapter == null)
            {
                NFCAdapter = getAdapter(savedInstanceState);
            }



            // ISerialComms must resolve to a SerialComms. If it does not, the as-cast yields null
            // and the next line throws.
            _watcher = DependencyService.Get<ISerialComms>() as SerialComms;

            _watcher.usbManager = usbManager;
            _watcher.Context = this;

            _permissions = new PermissionChecker();
            // Registered before GetPermissions so that shared code can poll IsPermissionsDone.
            DependencyService.RegisterSingleton<IPermissionChecker>(_permissions);

            mPendingIntent = PendingIntent.GetActivity(this, 0, new Intent(this, GetType()).AddFlags(ActivityFlags.SingleTop), PendingIntentFlags.Immutable);
            GetPermissions();


            // The permission request may still be pending here; its result arrives later in
            // OnRequestPermissionsResult.
            LoadApplication(new App());

            await PopulateListAsync();




            detachedReceiver = new UsbDeviceDetachedReceiver(this);
            RegisterReceiver(detachedReceiver, new IntentFilter(UsbManager.ActionUsbDeviceDetached));

            attachedReceiver = new UsbDeviceAttachedReceiver(this);
            RegisterReceiver(attachedReceiver, new IntentFilter(UsbManager.ActionUsbDeviceAttached));

        }

        //This is called to create a NfcAdapter that we can listen to later and then to create our ST25 manager from
        private NfcAdapter getAdapter(Bundle savedInstanceState)
        {

            // Work is done only while NFCAdapter is null. On a device without NFC it stays null,
            // so every OnResume and OnPause repeats the lookup and builds a new NFCCallback.
            if (NFCAdapter == null)
            {
                var manager = GetSystemService(Context.NfcService) as NfcManager;
                // DefaultAdapter is null on a device without NFC, and reader mode is then not
                // enabled.
                NFCAdapter = manager?.DefaultAdapter;
                // _st25 is built only once, even when the adapter is null, so both tag paths and
                // shared code share one instance.
                if (_st25 == null)
                {
                    _st25 = new ST25(NFCAdapter);
                    DependencyService.RegisterSingleton<IST25Communicator>(_st25);
                 }

                nFCCallback = new NFCCallback(_st25);

                // With SkipNdefCheck, tags go to nFCCallback without the platform reading NDEF
                // content first.
                NFCAdapter?.EnableReaderMode(this, nFCCallback, NfcReaderFlags.NfcA | NfcReaderFlags.NfcB | NfcReaderFlags.NfcF | NfcReaderFlags.NfcV | NfcReaderFlags.SkipNdefCheck, savedInstanceState);
            }

            return NFCAdapter;
        }


        // The empty override stops Back from leaving the activity.
        public override void OnBackPressed()
        {
            // Disable Back button to Login screen
        }

        protected override async void OnStart()
        {
            base.OnStart();
        }

        protected override void OnDestroy()
        {
            // The null checks matter because OnDestroy can run before the awaited scan in OnCreate
            // has registered the receivers.
            if (detachedReceiver != null)
            {
                UnregisterReceiver(detachedReceiver);
                detachedReceiver = null;
            }
            if (attachedReceiver != null)
            {
                UnregisterReceiver(attachedReceiver);
                attachedReceiver = null;
            }
            base.OnDestroy();
        }

        protected override void OnNewIntent(Android.Content.Intent intent)
        {

            base.OnNewIntent(intent);

            // This calls the local SetIntent, not the platform setter, and keeps the intent in
            // _intent for the OnResume that follows.
            SetIntent(intent);

        }

        protected override void OnResume()
        {
            // Read before base.OnResume, and null unless OnNewIntent stored an intent since the
            // last one was processed.
            Intent passedIntent = GetIntent();
            base.OnResume();
            getAdapter(null);                                   // ensure we have an active NFCAdapter

            if (NFCAdapter != null)
            {
                 // Null filters and tech lists dispatch every tag to this activity while it is in
                 // the foreground.
                 NFCAdapter.EnableForegroundDispatch(this, mPendingIntent, null, null);  // this will catch any other start tags once Main transferred TagInfo to st25 object
            }

            ProcessIntent(passedIntent);

        }


        protected override void OnPause()
        {
            getAdapter(null);
            if (NFCAdapter != null)
            {
                 // Foreground dispatch has to be disabled before the activity leaves the
                 // foreground, so this runs before base.OnPause.
                 NFCAdapter.DisableForegroundDispatch(this);
            }
            base.OnPause();
        }

        //########################################## Code crossover functions ##########################################
        #region Code crossover functions

        Intent _intent;

        void SetIntent(Android.Content.Intent intent)
        {
            _intent = intent;
        }

        Intent GetIntent()
        {
            return _intent;
        }


        // HasPermissions needs every entry granted; a single denial makes it false.
        string[] permissions = { Android.Manifest.Permission.WriteExternalStorage,
            Android.Manifest.Permission.ReadExternalStorage,
            Android.Manifest.Permission.ReadCalendar,
            Android.Manifest.Permission.WriteCalendar,
            Android.Manifest.Permission.Nfc,
            Android.Manifest.Permission.AccessCoarseLocation,
            Android.Manifest.Permission.AccessFineLocation
        };

        bool _readyToGo;

        // Returns false at the first permission not granted; an empty array returns true.
        bool HasPermissions(string[] permissions)
        {
            foreach (string permission in permissions)
            {
                if (ContextCompat.CheckSelfPermission(Android.App.Application.Context, permission) != Permission.Granted)
                {
                    return false;
                }
            }
            return true;
        }


        void GetPermissions()
        {
            _readyToGo = false;;
            // OnRequestPermissionsResult never checks this request code.
            const int RequestLocationId = 42;           // any random number
            if (!HasPermissions(permissions))
            {
                ActivityCompat.RequestPermissions(this, permissions, RequestLocationId);
            }
            else
            {
                _readyToGo = true;
                // When all permissions are already granted, completion is reported right away;
                // otherwise the callback reports it.
                _permissions.IsPermissionsDone = true;

            }


        }

        /// <summary>
        /// Called after Android has checked the permissions that our app has requested and you may find that the user has tailored their choices so that you don't get them all
        /// </summary>
        /// <param name="requestCode">Request code.</param>
        /// <param name="permissions">Permissions.</param>
        /// <param name="grantResults">Grant results.</param>
        public override void OnRequestPermissionsResult(
            int requestCode,
            string[] permissions,
             [GeneratedEnum] Permission[] grantResults)
        {

            // Forwards the result so that permission requests made through Xamarin.Essentials can
            // complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);


            // The parameter hides the field, so only the permissions reported in this callback are
            // checked again.
            _readyToGo = HasPermissions(permissions);

 
            // Set even when permissions were denied; it signals that the request finished, not
            // that access was granted.
            _permissions.IsPermissionsDone = true;

        }

        //This is called when the app first starts or returns from suspension to see if an NFC tag has triggered the execution.  If it has then we create a TagDiscovery (which is a NetStandard class)
        // that puts together a TagInfo object and if successful we call Discover_TagDiscovered.  If there isn't a valid tag Discover_TagNotDiscovered is called

        protected void ProcessIntent(Android.Content.Intent intent)
        {
            if (intent == null)
                return;
            




            // Only intents with an NFC tag extra go on. Other intents stay in _intent but return
            // here again on the next resume.
            if (!( intent?.GetParcelableExtra(NfcAdapter.ExtraTag) is Android.Nfc.Tag tagFromIntent))
                return;


            TagDiscovery discover = new TagDiscovery(intent);
            discover.TagDiscovered += Discover_TagDiscovered;
            discover.TagNotDiscovered += Discover_TagNotDiscovered;
            discover.Execute(tagFromIntent);
            // Clearing _intent stops the next OnResume from handling the same tag a second time.
            SetIntent(null);

        }

        private void Discover_TagNotDiscovered(Exception e)
        {

            // Clearing TagInfo lets code that watches ST25 see the tag as gone.
            _st25.TagInfo = null;   // this will allow st25 to be aware that tag has gone

        }


        // This gets called when TagDiscovery has resolved all of the details of an NFC tag that has come in range.  
        private TagInfo TheTag { get; set; }

        #endregion

        private void Discover_TagDiscovered(TagInfo tag)
        {

            TheTag = tag;

            // Publishes the resolved tag to the shared ST25. NFCCallback does the same for tags
            // seen in reader mode.
            _st25.TagInfo = tag;

        }





        internal static Task<IList<IUsbSerialDriver>> FindAllDriversAsync(UsbManager usbManager)
        {
            // Uses the library's default probe table of known USB serial chips.
            ProbeTable table = UsbSerialProber.DefaultProbeTable;
            UsbSerialProber prober = new UsbSerialProber(table);
            return prober.FindAllDriversAsync(usbManager);
        }

        // Picks the first port of the first driver that has one, then returns. For example, if the
        // first driver has no ports and the second has two, the second driver's first port is
        // used. When no port is found, the watcher's Port is set to null.
        async Task PopulateListAsync()
        {
            var drivers = await FindAllDriversAsync(usbManager);
            foreach (var driver in drivers)
            {
                ComplianceDebug.Log.Debug("Driver: " + driver.Device.DeviceName);

                var ports = driver.Ports;

                foreach (var port in ports)
                {
                    ComplianceDebug.Log.Debug("Port: " + port.PortNumber.ToString());

                    var updrv = port.GetDriver();

                    var dev = updrv.GetDevice();
                    ComplianceDebug.Log.Debug("device: " + dev.VendorId.ToString() + " " + dev.ProductId.ToString());

                    _watcher.SetPort(port);

                    return;
                }
            }


            _watcher.Port = null;
        }



        // Like the attached receiver, it ignores which device changed and rescans all drivers.
        class UsbDeviceDetachedReceiver : BroadcastReceiver
        {
            readonly MainActivity activity;
            readonly string TAG = typeof(UsbDeviceDetachedReceiver).Name;

            public UsbDeviceDetachedReceiver(MainActivity activity)
            {
                this.activity = activity;
            }

            public override async void OnReceive(Context context, Intent intent)
            {
                // The device extra may be missing, so the log line guards it with ?.
                UsbDevice device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;
                ComplianceDebug.Log.Debug("UsbDeviceDetachedReceiver OnReceive: " + device?.DeviceClass);

                await activity.PopulateListAsync();
            }
        }

        class UsbDeviceAttachedReceiver : BroadcastReceiver
        {
            readonly MainActivity activity;
            readonly string TAG = typeof(UsbDeviceAttachedReceiver).Name;

            public UsbDeviceAttachedReceiver(MainActivity activity)
            {
                this.activity = activity;
            }

            public override async void OnReceive(Context context, Intent intent)
            {
                UsbDevice device = intent.GetParcelableExtra(UsbManager.ExtraDevice) as UsbDevice;
                ComplianceDebug.Log.Debug("UsbDeviceAttachedReceiver OnReceive: " + device?.DeviceClass);

               await activity.PopulateListAsync();
            }
        }




    }

    /// <summary>
    /// Reader-mode callback that resolves each tag through TagDiscovery and stores the result on
    /// the ST25 passed in. Its JNI peer members only log, except that SetJniManagedPeerState also
    /// stores its value.
    /// </summary>
    public class NFCCallback : Java.Lang.Object, NfcAdapter.IReaderCallback
    {

        ST25 _st25;

        public NFCCallback(ST25 sT25)
        {
            _st25 = sT25;
        }


        public void Disposed()
        {
            ComplianceDebug.Log.Debug("NFCCallback:Disposed");
        }

        public void DisposeUnlessReferenced()
        {
            ComplianceDebug.Log.Debug("NFCCallback:DisposeUnlessReferenced");
        }

        public void Finalized()
        {
            ComplianceDebug.Log.Debug("NFCCallback:Finalized");
        }

        //########################################## Code crossover functions ##########################################
        #region Code crossover functions
        public void OnTagDiscovered(Android.Nfc.Tag tag)
        {
            ComplianceDebug.Log.Debug("NFCCallback:OnTagDiscovered");

            if (tag == null)
                return;

            // BitConverter formats the tag ID as hyphen-separated hex bytes.
            ComplianceDebug.Log.Debug("Got tag:" +  System.BitConverter.ToString(tag.GetId()));


            // An empty intent is passed because reader mode delivers the Tag directly, not inside
            // an intent.
            TagDiscovery discover = new TagDiscovery(new Android.Content.Intent());
            discover.TagDiscovered += Discover_TagDiscovered;
            discover.TagNotDiscovered += Discover_TagNotDiscovered;
            discover.Execute(tag);

        }

        /// <summary>
        /// Unlike the MainActivity handler, this one only logs and leaves _st25.TagInfo as it was.
        /// </summary>
        private void Discover_TagNotDiscovered(Exception e)
        {

            ComplianceDebug.Log.Debug("Not Got NFC tag:" + e.Message);

        }


        // This gets called when TagDiscovery has resolved all of the details of an NFC tag that has come in range.  
        private TagInfo TheTag { get; set; }
        #endregion

        private void Discover_TagDiscovered(TagInfo tag)
        {

            TheTag = tag;

            ComplianceDebug.Log.Debug("Got NFC tag");


            // This is the same ST25 instance that MainActivity registered.
            _st25.TagInfo = tag;

        }

        public void SetJniIdentityHashCode(int value)
        {
            ComplianceDebug.Log.Debug("NFCCallback:SetJniIdentityHashCode");
        }

        public void SetJniManagedPeerState(Java.Interop.JniManagedPeerStates value)
        {
            JniManagedPeerState = value;
            ComplianceDebug.Log.Debug("NFCCallback:SetJniManagedPeerState");

        }

        public void SetPeerReference(Java.Interop.JniObjectReference reference)
        {
            ComplianceDebug.Log.Debug("NFCCallback:SetPeerReference");

        }


        public Java.Interop.JniManagedPeerStates JniManagedPeerState { get; set; }
    }
}
