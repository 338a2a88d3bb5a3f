// Stand-in for the Syncfusion date picker (SfDatePicker, PickerMode): while open it shows a header, column headers, a Xamarin.Forms DatePicker bound to Date, and the FooterView.
using System;
using Xamarin.Forms;

namespace Syncfusion.XForms.Pickers
{
    /// <summary>
    /// In Dialog mode the picker shows nothing until IsOpen is set; then it shows its dialog and
    /// raises Opened. The date chosen in the dialog goes straight to Date.
    /// </summary>
    public class SfDatePicker : ContentView
    {
        public static readonly BindableProperty DateProperty =
            BindableProperty.Create(nameof(Date), typeof(DateTime), typeof(SfDatePicker), DateTime.Today, BindingMode.TwoWay);

        private bool _isOpen;

        public DateTime Date
        {
            get { return (DateTime)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value)
                {
                    return;
                }
                _isOpen = value;
                if (Content == null)
                {
                    // The dialog is built once, at its first opening, from the settings as they
                    // are then. Later changes to the header, column header, format, size, colour
                    // or footer settings do not reach it in this stub, unlike Syncfusion's picker,
                    // which applies such property changes when they are made.
                    Content = CreateDialog();
                }
                Content.IsVisible = value;
                if (value)
                {
                    Opened?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler Opened;

        public PickerMode PickerMode { get; set; }

        public double PickerHeight { get; set; } = -1;

        public double PickerWidth { get; set; } = -1;

        public DateTime MaximumDate { get; set; } = DateTime.MaxValue;

        /// <summary>Order and form of the date parts; '_' stands between them, e.g. MMM_dd_yyyy.</summary>
        public string Format { get; set; } = "MMM_dd_yyyy";

        public bool ShowHeader { get; set; }

        public string HeaderText { get; set; }

        public Color HeaderTextColor { get; set; } = Color.Default;

        public Color HeaderBackgroundColor { get; set; } = Color.Default;

        public bool ShowColumnHeader { get; set; }

        public string DayHeaderText { get; set; }

        public string MonthHeaderText { get; set; }

        public string YearHeaderText { get; set; }

        public Color ColumnHeaderTextColor { get; set; } = Color.Default;

        public Color ColumnHeaderBackgroundColor { get; set; } = Color.Default;

        public Color SelectedItemTextColor { get; set; } = Color.Default;

        public Color SelectionBackgroundColor { get; set; } = Color.Default;

        /// <summary>Kept as given; the dialog shows only the chosen date.</summary>
        public Color UnselectedItemTextColor { get; set; } = Color.Default;

        public bool ShowFooter { get; set; }

        public double FooterHeight { get; set; } = -1;

        public View FooterView { get; set; }

        private View CreateDialog()
        {
            StackLayout dialog = new StackLayout { Spacing = 0, HeightRequest = PickerHeight, WidthRequest = PickerWidth };
            if (ShowHeader)
            {
                dialog.Children.Add(new Label { Text = HeaderText, TextColor = HeaderTextColor, BackgroundColor = HeaderBackgroundColor, HorizontalTextAlignment = TextAlignment.Center });
            }
            string[] parts = (Format ?? "").Split('_');
            if (ShowColumnHeader)
            {
                Grid columns = new Grid { ColumnSpacing = 0, BackgroundColor = ColumnHeaderBackgroundColor };
                for (int i = 0; i < parts.Length; i++)
                {
                    string text = parts[i].StartsWith("d") ? DayHeaderText : parts[i].StartsWith("M") ? MonthHeaderText : YearHeaderText;
                    columns.Children.Add(new Label { Text = text, TextColor = ColumnHeaderTextColor, HorizontalTextAlignment = TextAlignment.Center }, i, 0);
                }
                dialog.Children.Add(columns);
            }
            DatePicker picker = new DatePicker
            {
                MinimumDate = DateTime.MinValue,
                MaximumDate = MaximumDate,
                Format = string.Join(" ", parts),
                TextColor = SelectedItemTextColor,
                BackgroundColor = SelectionBackgroundColor
            };
            picker.SetBinding(DatePicker.DateProperty, new Binding(nameof(Date), BindingMode.TwoWay, source: this));
            dialog.Children.Add(picker);
            if (ShowFooter && FooterView != null)
            {
                dialog.Children.Add(new ContentView { Content = FooterView, HeightRequest = FooterHeight });
            }
            return dialog;
        }
    }

    public enum PickerMode
    {
        Dialog
    }
}
