// Stands in for Xamarin.Forms' Android platform (Forms.Init, FormsAppCompatActivity): it sets Xamarin.Forms up to run on the host's main loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        /// <summary>The activity given to Init.</summary>
        public static global::Android.Content.Context Context { get; private set; }

        /// <summary>
        /// Makes Xamarin.Forms run here: its main thread is the MainLoop (BeginInvokeOnMainThread,
        /// timers, animation ticks), the device is a landscape tablet, and the system resources
        /// (Device.Styles) come from an empty dictionary.
        /// </summary>
        public static void Init(global::Android.App.Activity activity, Bundle bundle)
        {
            Context = activity;
            MainLoop.Claim();
            Device.PlatformServices = new Platform.Android.HostPlatformServices();
            Device.Info = new Platform.Android.HostDeviceInfo();
            Device.SetIdiom(TargetIdiom.Tablet);
            DependencyService.Register<ISystemResourcesProvider, Platform.Android.HostSystemResourcesProvider>();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        Application _application;
        Page _shown;
        bool _started;
        bool _asleep;

        /// <summary>
        /// Keeps the application as Application.Current and shows its MainPage (and each later one):
        /// the page gets the screen's bounds and its Appearing (the one shown before gets Disappearing).
        /// The app gets its start when the activity starts, sleep on pause and resume on resume.
        /// </summary>
        protected void LoadApplication(Application application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            if (_application != null)
                _application.PropertyChanged -= Application_PropertyChanged;
            _application = application;
            Application.Current = application;
            application.PropertyChanged += Application_PropertyChanged;
            Show(application.MainPage);
        }

        void Application_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage))
                Show(_application.MainPage);
        }

        void Show(Page page)
        {
            if (page == _shown)
                return;
            _shown?.SendDisappearing();
            _shown = page;
            if (page == null)
                return;
            var screen = Device.Info.ScaledScreenSize;
            page.Layout(new Rectangle(0, 0, screen.Width, screen.Height));
            page.SendAppearing();
        }

        protected internal override void OnStart()
        {
            base.OnStart();
            if (_application != null && !_started)
            {
                _started = true;
                _application.SendStart();
            }
        }

        protected internal override void OnResume()
        {
            base.OnResume();
            if (_application != null && _asleep)
            {
                _asleep = false;
                _application.SendResume();
            }
        }

        protected internal override void OnPause()
        {
            if (_application != null && _started && !_asleep)
            {
                _asleep = true;
                _application.SendSleep();
            }
            base.OnPause();
        }
    }

    /// <summary>Xamarin.Forms' platform services on the host's main loop.</summary>
    sealed class HostPlatformServices : IPlatformServices
    {
        static readonly HttpClient _http = new HttpClient();

        public bool IsInvokeRequired => !MainLoop.IsMainThread;

        public string RuntimePlatform => Device.Android;

        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            MainLoop.PostDelayed(() =>
            {
                if (callback())
                    StartTimer(interval, callback);
            }, interval);
        }

        public Ticker CreateTicker() => new HostTicker();

        /// <summary>The loaded assemblies, after loading the app's own references, so that attributes such as [assembly: Dependency] are found in all of them.</summary>
        public Assembly[] GetAssemblies()
        {
            var loaded = AppDomain.CurrentDomain.GetAssemblies().ToList();
            var names = new HashSet<string>(loaded.Select(a => a.GetName().Name));
            for (int i = 0; i < loaded.Count; i++)
            {
                if (IsFramework(loaded[i].GetName().Name))
                    continue;
                foreach (var reference in loaded[i].GetReferencedAssemblies())
                {
                    if (IsFramework(reference.Name) || !names.Add(reference.Name))
                        continue;
                    try { loaded.Add(Assembly.Load(reference)); }
                    catch (IOException) { }
                }
            }
            return loaded.ToArray();
        }

        static bool IsFramework(string name) => name.StartsWith("System", StringComparison.Ordinal)
            || name.StartsWith("Microsoft", StringComparison.Ordinal) || name == "netstandard" || name == "mscorlib";

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Header: return 14;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            if (uri.IsFile)
                return File.OpenRead(uri.LocalPath);
            var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new HostIsolatedStorageFile(IsolatedStorageFile.GetUserStoreForApplication());

        /// <summary>Asks for an activity that views the URI, as Android does for a browser.</summary>
        public void OpenUriAction(Uri uri)
        {
            global::Android.App.Application.Context.StartActivity(new global::Android.Content.Intent
            {
                Action = global::Android.Content.Intent.ActionView,
                Data = global::Android.Net.Uri.Parse(uri.OriginalString),
            });
        }

        public void QuitApplication() => MainLoop.Stop();

        /// <summary>There are no native views here, so a view has no native size of its own.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
    }

    /// <summary>Animation ticks every 16 ms on the main loop while animations run.</summary>
    sealed class HostTicker : Ticker
    {
        int _generation;

        protected override void EnableTimer()
        {
            int generation = ++_generation;
            void Tick()
            {
                if (generation != _generation)
                    return;
                SendSignals();
                MainLoop.PostDelayed(Tick, TimeSpan.FromMilliseconds(16));
            }
            MainLoop.PostDelayed(Tick, TimeSpan.FromMilliseconds(16));
        }

        protected override void DisableTimer() => _generation++;
    }

    /// <summary>A landscape tablet screen of 1280 x 800 at a scale of 1.5.</summary>
    sealed class HostDeviceInfo : DeviceInfo
    {
        public HostDeviceInfo()
        {
            CurrentOrientation = DeviceOrientation.Landscape;
        }

        public override Size PixelScreenSize => new Size(1920, 1200);

        public override Size ScaledScreenSize => new Size(1280, 800);

        public override double ScalingFactor => 1.5;
    }

    sealed class HostSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>Xamarin.Forms' file store (Application.Properties) over .NET isolated storage.</summary>
    sealed class HostIsolatedStorageFile : IIsolatedStorageFile
    {
        readonly IsolatedStorageFile _store;

        public HostIsolatedStorageFile(IsolatedStorageFile store)
        {
            _store = store;
        }

        public Task CreateDirectoryAsync(string path)
        {
            _store.CreateDirectory(path);
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(_store.DirectoryExists(path));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(_store.FileExists(path));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(_store.GetLastWriteTime(path));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(_store.OpenFile(path, mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(_store.OpenFile(path, mode, access, share));
    }
}
