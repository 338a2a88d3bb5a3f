// Stands in for Rg.Plugins.Popup (the popup stack).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        static readonly IPopupNavigation _instance = new PopupStackNavigation();

        /// <summary>The app's one popup stack.</summary>
        public static IPopupNavigation Instance => _instance;
    }

    /// <summary>
    /// Keeps the open popups in order. A push puts the page on top and makes it appear; a removal
    /// takes it off, makes it disappear and raises Popped. Animated moves fade the page in or out.
    /// </summary>
    class PopupStackNavigation : IPopupNavigation
    {
        const uint AnimationLength = 250;

        readonly List<PopupPage> _stack = new List<PopupPage>();

        public event EventHandler<PopupNavigationEventArgs> Popped;

        public IReadOnlyList<PopupPage> PopupStack
        {
            get
            {
                lock (_stack)
                    return _stack.ToArray();
            }
        }

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            lock (_stack)
                _stack.Add(page);
            // The popup joins the app's element tree, so the app's resources reach it.
            page.Parent = Application.Current;
            page.Opacity = animate ? 0 : 1;
            page.SendAppearing();
            if (animate)
                await page.FadeTo(1, AnimationLength);
        }

        public Task PopAsync(bool animate = true)
        {
            PopupPage top;
            lock (_stack)
            {
                if (_stack.Count == 0)
                    throw new InvalidOperationException("No popup is open");
                top = _stack[_stack.Count - 1];
            }
            return RemovePageAsync(top, animate);
        }

        public async Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            lock (_stack)
            {
                if (!_stack.Remove(page))
                    throw new InvalidOperationException("The page is not on the popup stack");
            }
            if (animate)
                await page.FadeTo(0, AnimationLength);
            page.SendDisappearing();
            page.Parent = null;
            Popped?.Invoke(this, new PopupNavigationEventArgs(page));
        }
    }
}
