// Stand-in for the Syncfusion tab view (SfTabView, SfTabItem, SelectionChangedEventArgs): a row of tab headers over the selected tab's content.
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.XForms.TabView
{
    /// <summary>
    /// Shows each item's HeaderContent in a row; tapping a header selects that tab, shows its
    /// Content below and raises SelectionChanged.
    /// </summary>
    [ContentProperty(nameof(Items))]
    public class SfTabView : ContentView
    {
        public static readonly BindableProperty SelectedIndexProperty =
            BindableProperty.Create(nameof(SelectedIndex), typeof(int), typeof(SfTabView), 0, BindingMode.TwoWay, propertyChanged: OnSelectedIndexChanged);

        private readonly StackLayout _headers = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0 };
        private readonly ContentView _body = new ContentView { VerticalOptions = LayoutOptions.FillAndExpand };

        public SfTabView()
        {
            Items = new ObservableCollection<SfTabItem>();
            Items.CollectionChanged += (s, e) => ShowItems();
            Content = new StackLayout { Spacing = 0, Children = { _headers, _body } };
        }

        public ObservableCollection<SfTabItem> Items { get; }

        public int SelectedIndex
        {
            get { return (int)GetValue(SelectedIndexProperty); }
            set { SetValue(SelectedIndexProperty, value); }
        }

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        private static void OnSelectedIndexChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfTabView tabView = (SfTabView)bindable;
            tabView.ShowSelected();
            tabView.SelectionChanged?.Invoke(tabView, new SelectionChangedEventArgs { Index = (int)newValue });
        }

        private void ShowItems()
        {
            _headers.Children.Clear();
            foreach (SfTabItem item in Items)
            {
                ContentView header = new ContentView { Content = item.HeaderContent, HorizontalOptions = LayoutOptions.FillAndExpand };
                TapGestureRecognizer tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) => SelectedIndex = Items.IndexOf(item);
                header.GestureRecognizers.Add(tap);
                _headers.Children.Add(header);
            }
            ShowSelected();
        }

        private void ShowSelected()
        {
            _body.Content = SelectedIndex >= 0 && SelectedIndex < Items.Count ? Items[SelectedIndex].Content : null;
        }
    }

    /// <summary>
    /// One tab: the view shown in the header row and the view shown when the tab is selected.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public class SfTabItem
    {
        public View HeaderContent { get; set; }

        public View Content { get; set; }
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        /// <summary>Index of the newly selected tab.</summary>
        public int Index { get; set; }
    }
}
