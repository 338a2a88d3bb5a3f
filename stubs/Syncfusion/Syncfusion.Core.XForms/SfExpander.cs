// Stand-in for the Syncfusion expander (SfExpander, ExpandedAndCollapsedEventArgs): a header that shows or hides its content when tapped.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.Expander
{
    /// <summary>
    /// Header above Content; tapping the header toggles IsExpanded, which shows or hides Content.
    /// Expanding raises Expanded.
    /// </summary>
    public class SfExpander : StackLayout
    {
        public static readonly BindableProperty IsExpandedProperty =
            BindableProperty.Create(nameof(IsExpanded), typeof(bool), typeof(SfExpander), false, BindingMode.TwoWay, propertyChanged: OnIsExpandedChanged);

        private readonly ContentView _header = new ContentView();
        private readonly ContentView _body = new ContentView { IsVisible = false };

        public SfExpander()
        {
            Spacing = 0;
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => IsExpanded = !IsExpanded;
            _header.GestureRecognizers.Add(tap);
            Children.Add(_header);
            Children.Add(_body);
        }

        public View Header
        {
            get { return _header.Content; }
            set { _header.Content = value; }
        }

        public View Content
        {
            get { return _body.Content; }
            set { _body.Content = value; }
        }

        public bool IsExpanded
        {
            get { return (bool)GetValue(IsExpandedProperty); }
            set { SetValue(IsExpandedProperty, value); }
        }

        public event EventHandler<ExpandedAndCollapsedEventArgs> Expanded;

        private static void OnIsExpandedChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfExpander expander = (SfExpander)bindable;
            // Content shows or hides at once, and collapsing raises no event here, unlike
            // Syncfusion's expander, which animates the change and raises Collapsed.
            expander._body.IsVisible = (bool)newValue;
            if ((bool)newValue)
            {
                expander.Expanded?.Invoke(expander, new ExpandedAndCollapsedEventArgs());
            }
        }
    }

    public class ExpandedAndCollapsedEventArgs : EventArgs
    {
    }
}
