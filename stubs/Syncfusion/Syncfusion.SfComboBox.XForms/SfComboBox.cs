// Stand-in for the Syncfusion combo box (SfComboBox, DropDownButtonSettings): shows the selected item, or CustomView, with a drop-down list of DataSource to choose from.
using System;
using System.Collections;
using Xamarin.Forms;

namespace Syncfusion.XForms.ComboBox
{
    /// <summary>
    /// The selected item is shown as its DisplayMemberPath text, or CustomView when one is set.
    /// The drop-down button (or a tap on the shown item) opens a list of DataSource; choosing an
    /// item sets SelectedItem and closes the list. Opening and closing raise DropDownOpen and
    /// DropDownClosed.
    /// </summary>
    public class SfComboBox : ContentView
    {
        public static readonly BindableProperty DataSourceProperty =
            BindableProperty.Create(nameof(DataSource), typeof(IEnumerable), typeof(SfComboBox), null);

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(SfComboBox), null, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((SfComboBox)b).ShowSelected());

        private readonly ContentView _selected = new ContentView { HorizontalOptions = LayoutOptions.FillAndExpand };
        private readonly Button _button = new Button { Text = "\u25BE" };
        private readonly StackLayout _list = new StackLayout { Spacing = 0, IsVisible = false };
        private string _displayMemberPath;
        private View _customView;
        private DropDownButtonSettings _dropDownButtonSettings = new DropDownButtonSettings();

        public SfComboBox()
        {
            _button.Clicked += (s, e) => SetDropDownOpen(!_list.IsVisible);
            TapGestureRecognizer tap = new TapGestureRecognizer();
            tap.Tapped += (s, e) => SetDropDownOpen(!_list.IsVisible);
            _selected.GestureRecognizers.Add(tap);
            Content = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, Children = { _selected, _button } },
                    _list
                }
            };
            ShowSelected();
        }

        public IEnumerable DataSource
        {
            get { return (IEnumerable)GetValue(DataSourceProperty); }
            set { SetValue(DataSourceProperty, value); }
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); }
        }

        /// <summary>Name of the item property whose value is shown for each item.</summary>
        public string DisplayMemberPath
        {
            get { return _displayMemberPath; }
            set { _displayMemberPath = value; ShowSelected(); }
        }

        /// <summary>Shown in place of the selected item's text when set.</summary>
        public View CustomView
        {
            get { return _customView; }
            set { _customView = value; ShowSelected(); }
        }

        /// <summary>Kept as given; no clear button is drawn.</summary>
        public bool ShowClearButton { get; set; }

        public DropDownButtonSettings DropDownButtonSettings
        {
            get { return _dropDownButtonSettings; }
            set { _dropDownButtonSettings = value; StyleButton(); }
        }

        public event EventHandler DropDownOpen;

        public event EventHandler DropDownClosed;

        private void SetDropDownOpen(bool open)
        {
            if (open)
            {
                ShowItems();
            }
            _list.IsVisible = open;
            StyleButton();
            (open ? DropDownOpen : DropDownClosed)?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fills the list from DataSource as it is when the list opens.
        /// </summary>
        private void ShowItems()
        {
            _list.Children.Clear();
            if (DataSource == null)
            {
                return;
            }
            foreach (object item in DataSource)
            {
                Label label = new Label { Text = DisplayText(item), Padding = new Thickness(4) };
                TapGestureRecognizer tap = new TapGestureRecognizer();
                tap.Tapped += (s, e) =>
                {
                    SelectedItem = item;
                    SetDropDownOpen(false);
                };
                label.GestureRecognizers.Add(tap);
                _list.Children.Add(label);
            }
        }

        private void ShowSelected()
        {
            _selected.Content = CustomView ?? new Label { Text = DisplayText(SelectedItem), VerticalTextAlignment = TextAlignment.Center };
        }

        private string DisplayText(object item)
        {
            if (item == null || string.IsNullOrEmpty(DisplayMemberPath))
            {
                return item?.ToString();
            }
            return item.GetType().GetProperty(DisplayMemberPath)?.GetValue(item)?.ToString();
        }

        /// <summary>
        /// Sizes and colours the drop-down button, with the highlighted colours while the list is open.
        /// </summary>
        private void StyleButton()
        {
            DropDownButtonSettings settings = DropDownButtonSettings;
            _button.HeightRequest = settings.Height;
            _button.WidthRequest = settings.Width;
            _button.BackgroundColor = _list.IsVisible ? settings.HighlightedBackgroundColor : settings.BackgroundColor;
            _button.TextColor = _list.IsVisible ? settings.HighlightFontColor : settings.FontColor;
            if (settings.FontSize > 0)
            {
                _button.FontSize = settings.FontSize;
            }
        }
    }

    /// <summary>
    /// Size, colours and font size of the drop-down button.
    /// </summary>
    public class DropDownButtonSettings
    {
        public double Height { get; set; } = -1;

        public double Width { get; set; } = -1;

        public Color BackgroundColor { get; set; } = Color.Default;

        public Color HighlightedBackgroundColor { get; set; } = Color.Default;

        public Color FontColor { get; set; } = Color.Default;

        public Color HighlightFontColor { get; set; } = Color.Default;

        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get; set; }
    }
}
