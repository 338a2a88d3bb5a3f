// Stands in for Xamarin.Essentials.Permissions: each permission is denied until it is requested, then granted (the user accepts).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }

    public static class Permissions
    {
        private static readonly HashSet<Type> granted = new HashSet<Type>();

        /// <summary>
        /// These generics accept any type here; in Xamarin.Essentials TPermission must be a
        /// BasePermission with a parameterless constructor.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>()
        {
            lock (granted)
            {
                return Task.FromResult(granted.Contains(typeof(TPermission)) ? PermissionStatus.Granted : PermissionStatus.Denied);
            }
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>()
        {
            lock (granted)
            {
                granted.Add(typeof(TPermission));
            }
            return Task.FromResult(PermissionStatus.Granted);
        }

        public class CalendarRead { }

        public class CalendarWrite { }

        public class LocationWhenInUse { }

        public class StorageRead { }

        public class StorageWrite { }
    }
}
