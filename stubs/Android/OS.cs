// Stands in for Android.OS (Bundle, PersistableBundle, IBinder, CancellationSignal) and Android.Runtime.
using System;

namespace Android.OS
{
    /// <summary>Saved instance state; the host starts every activity with none.</summary>
    public class Bundle : Java.Lang.Object
    {
    }

    public class PersistableBundle : Java.Lang.Object
    {
    }

    public class CancellationSignal : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    class Binder : Java.Lang.Object, IBinder
    {
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Property)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// On a device this remaps the resource ids of merged packages; here the compiled ids are the
        /// only ones, so there is nothing to update.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}
