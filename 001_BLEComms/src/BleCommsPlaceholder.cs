/*
 * Defines an empty BLEComms class and a DisposeWith extension that hands a disposable to a
 * CompositeDisposable, which later disposes it with the rest.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using Compliance.Data;
using CD = Compliance.Data;
using System.Reactive;

namespace BLEComms
{
    public class BleCommsPlaceholder
    {
        public BleCommsPlaceholder()
        {

        }
    }
}

namespace System.Reactive.Disposables
{
    public static class DisposeExtension
    {
        public static T DisposeWith<T>(this T item, CompositeDisposable compositeDisposable) where T : IDisposable
        {
            if (compositeDisposable == null)
            {
                throw new ArgumentNullException(nameof(compositeDisposable));
            }
            compositeDisposable.Add(item);
            // Returning the same item lets a caller keep and register it in one expression.
            return item;
        }
    }
}
