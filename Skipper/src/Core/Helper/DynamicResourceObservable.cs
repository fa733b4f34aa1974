/*
 * Exposes the value of one resource key under the application's current theme as an observable.
 * Subscribe stores a single observer and immediately pushes the value looked up for the active
 * theme variant. Once Attach has hooked the application's theme-variant change event, each theme
 * change pushes a fresh lookup. Disposing the returned handle unhooks that event, completes the
 * observer and clears it.
 */
using System;
using Avalonia.Controls;

namespace Skipper.Core.Helper
{
    public class DynamicResourceObservable : IDisposable, IObservable<object?>
    {
        private object resourceKey;
        private IObserver<object?>? _observer;

        public DynamicResourceObservable(object resourceKey)
        {
            this.resourceKey = resourceKey;
        }

        public void Attach()
        {
            Avalonia.Application.Current!.ActualThemeVariantChanged += Current_ActualThemeVariantChanged;
        }

        private void Current_ActualThemeVariantChanged(object? sender, EventArgs e)
        {
            SendResourceUpdate();
        }

        void IDisposable.Dispose()
        {
            Avalonia.Application.Current!.ActualThemeVariantChanged -= Current_ActualThemeVariantChanged;
            _observer?.OnCompleted();
            _observer = null;
        }
        
        private static object? GetThemeResource(object key)
        {
            return Avalonia.Application.Current!.FindResource(Avalonia.Application.Current.ActualThemeVariant, key);
        }

        private void SendResourceUpdate()
        {
            var resource = GetThemeResource(resourceKey);
            _observer!.OnNext(resource);
        }

        public IDisposable Subscribe(IObserver<object?> observer)
        {
            // Only one observer is held, so a later Subscribe replaces the earlier one; the handle
            // returned is this object itself.
            _observer = observer;
            SendResourceUpdate();
            return this;
        }
    }
}
