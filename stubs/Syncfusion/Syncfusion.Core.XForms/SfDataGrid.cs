// Stand-in for the Syncfusion data grid (SfDataGrid, GridColumn, GridSwitchColumn, GridColumnSizer): shows its columns and ItemsSource rows in a Grid; tapping a row selects its item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfDataGrid.XForms
{
    /// <summary>
    /// A header row with each column's title, then one row per item with a cell bound to each
    /// column's MappingName; tapping a row makes its item the SelectedItem. Column widths come from
    /// the GridColumnSizer whenever the width changes.
    /// </summary>
    [ContentProperty(nameof(Columns))]
    public class SfDataGrid : ContentView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(SfDataGrid), null, propertyChanged: OnItemsSourceChanged);

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfDataGrid), null, BindingMode.TwoWay);

        private readonly Grid _grid = new Grid { RowSpacing = 0, ColumnSpacing = 0 };
        private GridColumnSizer _gridColumnSizer;
        private double _sizedWidth = -1;

        public SfDataGrid()
        {
            Columns = new ObservableCollection<GridColumn>();
            Columns.CollectionChanged += (s, e) =>
            {
                ShowRows();
                _sizedWidth = -1;
                SizeColumns(Width);
            };
            GridColumnSizer = new GridColumnSizer();
            Content = new ScrollView { Content = _grid };
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        /// <summary>The item of the row last tapped.</summary>
        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        public ObservableCollection<GridColumn> Columns { get; }

        public GridColumnSizer GridColumnSizer
        {
            get { return _gridColumnSizer; }
            set
            {
                _gridColumnSizer = value;
                _gridColumnSizer.DataGrid = this;
                _sizedWidth = -1;
                SizeColumns(Width);
            }
        }

        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            SfDataGrid grid = (SfDataGrid)bindable;
            if (oldValue is INotifyCollectionChanged oldItems)
            {
                oldItems.CollectionChanged -= grid.ItemsChanged;
            }
            if (newValue is INotifyCollectionChanged newItems)
            {
                newItems.CollectionChanged += grid.ItemsChanged;
            }
            grid.ShowRows();
        }

        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ShowRows();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            SizeColumns(width);
        }

        /// <summary>
        /// Lets the sizer share the width between the columns, then gives each grid column the
        /// width that was applied to it.
        /// </summary>
        private void SizeColumns(double width)
        {
            if (width <= 0 || width == _sizedWidth || Columns.Count == 0)
            {
                return;
            }
            _sizedWidth = width;
            _gridColumnSizer.SetStarWidths(width, Columns);
            for (int i = 0; i < Columns.Count && i < _grid.ColumnDefinitions.Count; i++)
            {
                _grid.ColumnDefinitions[i].Width = new GridLength(Columns[i].ActualWidth);
            }
        }

        private void ShowRows()
        {
            _grid.Children.Clear();
            _grid.ColumnDefinitions.Clear();
            _grid.RowDefinitions.Clear();
            foreach (GridColumn column in Columns)
            {
                _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = column.ActualWidth > 0 ? new GridLength(column.ActualWidth) : GridLength.Star });
            }
            _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < Columns.Count; c++)
            {
                _grid.Children.Add(new Label { Text = Columns[c].HeaderText ?? Columns[c].MappingName, FontAttributes = FontAttributes.Bold }, c, 0);
            }
            int row = 1;
            foreach (object item in ItemsSource ?? Enumerable.Empty<object>())
            {
                _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < Columns.Count; c++)
                {
                    View cell = Columns[c].CreateCell(item);
                    TapGestureRecognizer tap = new TapGestureRecognizer();
                    tap.Tapped += (s, e) => SelectedItem = item;
                    cell.GestureRecognizers.Add(tap);
                    _grid.Children.Add(cell, c, row);
                }
                row++;
            }
        }
    }

    /// <summary>
    /// One grid column: the item property it shows, its title and the width the grid applied.
    /// </summary>
    public class GridColumn
    {
        public string MappingName { get; set; }

        public string HeaderText { get; set; }

        public double ActualWidth { get; internal set; }

        /// <summary>A label showing the item's value.</summary>
        internal virtual View CreateCell(object item)
        {
            Label cell = new Label { BindingContext = item };
            cell.SetBinding(Label.TextProperty, MappingName);
            return cell;
        }
    }

    /// <summary>
    /// A column of switches, each bound both ways to the item's bool property.
    /// </summary>
    public class GridSwitchColumn : GridColumn
    {
        internal override View CreateCell(object item)
        {
            Switch cell = new Switch { BindingContext = item };
            cell.SetBinding(Switch.IsToggledProperty, MappingName, BindingMode.TwoWay);
            return cell;
        }
    }

    /// <summary>
    /// Shares the grid's width between its columns; derived sizers override the sharing.
    /// </summary>
    public class GridColumnSizer
    {
        public SfDataGrid DataGrid { get; internal set; }

        internal void SetStarWidths(double columnsWidth, IEnumerable<GridColumn> columns)
        {
            SetStarWidthForColumns(columnsWidth, columns);
        }

        /// <summary>
        /// Gives each column an equal share of what is left after the columns before it.
        /// </summary>
        protected virtual void SetStarWidthForColumns(double columnsWidth, IEnumerable<GridColumn> columns)
        {
            List<GridColumn> columnList = columns.ToList();
            double available = columnsWidth;
            for (int i = 0; i < columnList.Count; i++)
            {
                available -= SetColumnWidth(columnList[i], available / (columnList.Count - i));
            }
        }

        /// <summary>
        /// Applies a width to the column and returns the width applied: a negative width becomes 0.
        /// </summary>
        internal double SetColumnWidth(GridColumn column, double width)
        {
            column.ActualWidth = Math.Max(width, 0);
            return column.ActualWidth;
        }
    }
}
