// Stands in for Android.Views (Window, View, the window flags and layout parameters) and Android.Views.InputMethods.
using System;
using Android.OS;

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        Fullscreen = 0x400,
        ForceNotFullscreen = 0x800,
    }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0,
        HideNavigation = 2,
        Fullscreen = 4,
    }

    [Flags]
    public enum StatusBarVisibility
    {
        Visible = 0,
        Hidden = 1,
    }

    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        /// <summary>The window's own brightness from 0 to 1; below 0 it follows the system setting.</summary>
        public float ScreenBrightness { get; set; } = -1f;

        public WindowManagerFlags Flags { get; set; }

        /// <summary>Copies the values and returns nonzero when any changed.</summary>
        public int CopyFrom(WindowManagerLayoutParams o)
        {
            int changes = (Flags != o.Flags ? 1 : 0) | (ScreenBrightness != o.ScreenBrightness ? 2 : 0);
            Flags = o.Flags;
            ScreenBrightness = o.ScreenBrightness;
            return changes;
        }
    }

    public class View : Java.Lang.Object
    {
        readonly Window _window;

        internal View(Window window)
        {
            _window = window;
        }

        public StatusBarVisibility SystemUiVisibility { get; set; }

        public IBinder WindowToken => _window.Token;

        public void ClearFocus()
        {
            if (_window.Focused == this)
                _window.Focused = null;
        }
    }

    public class Window : Java.Lang.Object
    {
        readonly WindowManagerLayoutParams _attributes = new WindowManagerLayoutParams();

        internal readonly IBinder Token = new Binder();
        internal View Focused;

        internal Window()
        {
            DecorView = new View(this);
        }

        public View DecorView { get; }

        /// <summary>The window's live parameters; setting copies the given ones in.</summary>
        public WindowManagerLayoutParams Attributes
        {
            get => _attributes;
            set => _attributes.CopyFrom(value);
        }

        public void AddFlags(WindowManagerFlags flags) => _attributes.Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => _attributes.Flags &= ~flags;
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
    }

    [Flags]
    public enum ShowFlags
    {
        Forced = 2,
    }

    /// <summary>The soft keyboard: it shows for a view that is in a window and hides for that window's token.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        IBinder _shownFor;

        internal InputMethodManager()
        {
        }

        public bool ShowSoftInput(View view, ShowFlags flags)
        {
            if (view?.WindowToken == null)
                return false;
            _shownFor = view.WindowToken;
            return true;
        }

        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            if (windowToken == null || windowToken != _shownFor)
                return false;
            _shownFor = null;
            return true;
        }
    }
}
