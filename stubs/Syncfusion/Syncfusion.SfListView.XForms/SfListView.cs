// Stand-in for the Syncfusion list view (SfListView, ListViewItem, DataSource, ItemContainerGenerator and its setting enums): shows ItemsSource through ItemTemplate in a scrolling stack.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    /// <summary>
    /// Each item of ItemsSource is shown in a ListViewItem holding the view that ItemTemplate
    /// makes, with the item as its binding context. DataSource.DisplayItems follows the items
    /// shown, and ItemContainerGenerator hands back the ListViewItem at an index.
    /// </summary>
    public class SfListView : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView), null, propertyChanged: OnItemsSourceChanged);

        private readonly StackLayout _items = new StackLayout { Spacing = 0 };
        private DataTemplate _itemTemplate;

        public SfListView()
        {
            DataSource = new DataSource();
            ItemContainerGenerator = new ItemContainerGenerator(_items);
            Content = new ScrollView { Content = _items };
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return _itemTemplate; }
            set { _itemTemplate = value; ShowItems(); }
        }

        public DataSource DataSource { get; }

        public ItemContainerGenerator ItemContainerGenerator { get; }

        /// <summary>Space round each item.</summary>
        public Thickness ItemSpacing { get; set; }

        /// <summary>Kept as given: items always take the height their view asks for.</summary>
        public AutoFitMode AutoFitMode { get; set; }

        /// <summary>Kept as given; items are not selected here.</summary>
        public ListSelectionMode SelectionMode { get; set; }

        /// <summary>Kept as given; items are not selected here.</summary>
        public TouchGesture SelectionGesture { get; set; }

        /// <summary>Kept as given; items are not selected here.</summary>
        public Color SelectionTextColor { get; set; }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfListView listView = (SfListView)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
            {
                oldItems.CollectionChanged -= listView.ItemsChanged;
            }
            if (newValue is INotifyCollectionChanged newItems)
            {
                newItems.CollectionChanged += listView.ItemsChanged;
            }
            listView.ShowItems();
        }

        /// <summary>
        /// Added items are put in at their place; any other change shows the items again.
        /// </summary>
        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                {
                    Insert(e.NewStartingIndex + i, e.NewItems[i]);
                }
            }
            else
            {
                ShowItems();
            }
        }

        private void ShowItems()
        {
            _items.Children.Clear();
            DataSource.DisplayItems.Clear();
            if (ItemsSource == null)
            {
                return;
            }
            int index = 0;
            foreach (object item in ItemsSource)
            {
                Insert(index++, item);
            }
        }

        private void Insert(int index, object item)
        {
            View view = ItemTemplate == null ? new Label { Text = item?.ToString() } : (View)ItemTemplate.CreateContent();
            _items.Children.Insert(index, new ListViewItem { Content = view, BindingContext = item, Margin = ItemSpacing });
            DataSource.DisplayItems.Insert(index, item);
        }
    }

    /// <summary>
    /// The container of one shown item. A MaximumHeightRequest of 0 or more caps its height; -1
    /// leaves it free. Setting it measures the item again.
    /// </summary>
    public class ListViewItem : ContentView
    {
        private double _maximumHeightRequest = -1;

        public double MaximumHeightRequest
        {
            get { return _maximumHeightRequest; }
            set
            {
                _maximumHeightRequest = value;
                InvalidateMeasure();
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            SizeRequest size = base.OnMeasure(widthConstraint, heightConstraint);
            if (_maximumHeightRequest >= 0 && size.Request.Height > _maximumHeightRequest)
            {
                size = new SizeRequest(new Size(size.Request.Width, _maximumHeightRequest), size.Minimum);
            }
            return size;
        }
    }

    /// <summary>
    /// The items the list view shows, in the order shown.
    /// </summary>
    public class DataSource
    {
        public ObservableCollection<object> DisplayItems { get; } = new ObservableCollection<object>();
    }

    /// <summary>
    /// Finds the container that shows the item at an index.
    /// </summary>
    public class ItemContainerGenerator
    {
        private readonly StackLayout _items;

        internal ItemContainerGenerator(StackLayout items)
        {
            _items = items;
        }

        /// <summary>
        /// The ListViewItem at the index, or null when there is none.
        /// </summary>
        public ListViewItem ContainerFromIndex(int index)
        {
            return index >= 0 && index < _items.Children.Count ? (ListViewItem)_items.Children[index] : null;
        }
    }

    public enum AutoFitMode
    {
        DynamicHeight
    }

    public enum ListSelectionMode
    {
        Multiple
    }

    public enum TouchGesture
    {
        Tap
    }
}
