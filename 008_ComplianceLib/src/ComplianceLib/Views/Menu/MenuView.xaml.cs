/*
 * Builds the menu grid in code each time the page opens. Row 0 is a header with a back button
 * bound to CloseMenu and a title. From row 1 there is one row per menu item, with optional divider
 * rows around it. Empty grey labels fill column 0 up to row 21, and an Exit item sits at row 22.
 * Each item's icon button and its text label both run ActionMenu with that item as parameter. The
 * view model supplies the items, images, title and commands, and receives Open and Close.
 */
using Compliance.Interfaces;
using Compliance.ViewModels;
using Compliance.ViewModels.Menu;

using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ComplianceLib.Views.Menu
{
    public partial class MenuView : ContentView, IPage
    {
        Compliance.ViewModels.Menu.MenuViewModel Model
        {
            get;
            set;
        }

        public MenuView()
        {
            InitializeComponent();
            Model = new Compliance.ViewModels.Menu.MenuViewModel();

            BindingContext = Model;
        }

        public void Open(IPageContainer pageContainer, Object page_data)
        {
            Model.Open(pageContainer, page_data);
            // The menu is built after Model.Open, so it reads Model.Menu, Title and the images in
            // whatever state Open leaves them.
            BuildMenu();
        }

        public void Close()
        {
            Model.Close();
        }

        /// <summary>
        /// Draws a one-unit-high grey line across columns 0 to 3 of the given row.
        /// </summary>
        void AddDivider(int row)
        {
            BoxView boxview = new BoxView();
            boxview.SetValue(Grid.RowProperty, row);
            boxview.SetValue(Grid.ColumnProperty, 0);
            boxview.SetValue(Grid.ColumnSpanProperty, 4);
            boxview.Color = (Color)Application.Current.Resources["WGGrey"];
            boxview.HeightRequest = 1;

            grdContent.Children.Add(boxview);
        }

        /// <summary>
        /// Returns how many grid rows the item used: 1 for the item, plus one for each divider.
        /// With both DividerBefore and DividerAfter set and row 3, the first divider goes in row 3,
        /// the item in row 4 and the second divider in row 5, and the method returns 3.
        /// </summary>
        int AddMenuItem(ComplianceLib.ViewModels.Menu.MenuItem item, int row)
        {
            int added = 1;

            // The leading divider takes the given row, so the item itself moves down one row.
            if (item.DividerBefore)
            {
                AddDivider(row);
                added++;
                row++;
            }

            Syncfusion.XForms.Buttons.SfButton btn = new Syncfusion.XForms.Buttons.SfButton();
            btn.SetValue(Grid.RowProperty, row);
            btn.SetValue(Grid.ColumnProperty, 0);
            btn.BackgroundColor = (Color)Application.Current.Resources["WGGrey"];
            btn.HorizontalOptions = LayoutOptions.Center;
            btn.VerticalOptions = LayoutOptions.CenterAndExpand;
            btn.Text = "";
            btn.Style = (Style)Application.Current.Resources["menuButtonWithIcon"];
            btn.ImageSource = item.Image;
            // The button runs ActionMenu and passes the item, so the view model can tell which
            // entry was chosen.
            btn.Command = Model.ActionMenu;
            btn.CommandParameter = item;

            Grid btnGrid = new Grid();
            btnGrid.BackgroundColor = (Color)Application.Current.Resources["WGGrey"];
            btnGrid.HorizontalOptions = LayoutOptions.FillAndExpand;
            btnGrid.VerticalOptions = LayoutOptions.FillAndExpand;
            btnGrid.HeightRequest = 35;
            btnGrid.WidthRequest = 50;

            Image img = new Image();
            img.Source = item.Image;
            img.Margin = new Thickness(0);
            img.HeightRequest = 30;
            img.WidthRequest = 30;
            img.HorizontalOptions = LayoutOptions.Center;
            img.VerticalOptions = LayoutOptions.Center;

            btnGrid.Children.Add(img);
            btn.Content = btnGrid;

            grdContent.Children.Add(btn);


            // This tap handler is attached only to the label, so tapping the text runs the same
            // command with the same item as the icon button does.
            TapGestureRecognizer btnRecognizer = new TapGestureRecognizer();
            btnRecognizer.Tapped += (s, e) =>
            {
                Model.ActionMenu.Execute(item);
            };

            Label lbl = new Label();
            lbl.SetValue(Grid.RowProperty, row);
            lbl.SetValue(Grid.ColumnProperty, 2);
            lbl.BackgroundColor = (Color)Application.Current.Resources["WGBlack"];
            lbl.Style = (Style)Application.Current.Resources["whiteLargeLabel"];
            lbl.Text = item.Text;
            lbl.VerticalOptions = LayoutOptions.FillAndExpand;
            lbl.HorizontalOptions = LayoutOptions.FillAndExpand;
            lbl.HorizontalTextAlignment = TextAlignment.Start;
            lbl.VerticalTextAlignment = TextAlignment.Center;
            lbl.GestureRecognizers.Add(btnRecognizer);

            grdContent.Children.Add(lbl);

            // The trailing divider goes in the row after the item, and the caller's row counter
            // advances past it through the return value.
            if (item.DividerAfter)
            {
                row++;
                AddDivider(row);
                added++;
            }

            return added;
        }

        /// <summary>
        /// Fills row 0 with a back button in column 0 that runs CloseMenu, an empty red label in
        /// column 1, and the title in red in column 2.
        /// </summary>
        void AddMenuHeader()
        {
            Syncfusion.XForms.Buttons.SfButton btn = new Syncfusion.XForms.Buttons.SfButton();
            btn.SetValue(Grid.RowProperty, 0);
            btn.SetValue(Grid.ColumnProperty, 0);
            btn.BackgroundColor = (Color)Application.Current.Resources["WGGrey"];
            btn.HorizontalOptions = LayoutOptions.Start;
            btn.Text = "";
            btn.Style = (Style)Application.Current.Resources["menuButtonWithIcon"];
            btn.ImageSource = Model.BackButtonImage;
            btn.Command = Model.CloseMenu;

            Grid btnGrid = new Grid();
            btnGrid.BackgroundColor = (Color)Application.Current.Resources["WGGrey"];
            btnGrid.HorizontalOptions = LayoutOptions.FillAndExpand;
            btnGrid.VerticalOptions = LayoutOptions.FillAndExpand;
            btnGrid.HeightRequest = 35;
            btnGrid.WidthRequest = 50;

            Image img = new Image();
            img.Source = Model.BackButtonImage;
            img.Margin = new Thickness(0);
            img.HeightRequest = 30;
            img.WidthRequest = 30;
            img.HorizontalOptions = LayoutOptions.Center;
            img.VerticalOptions = LayoutOptions.Center;

            btnGrid.Children.Add(img);
            btn.Content = btnGrid;

            grdContent.Children.Add(btn);

            Label lbl = new Label();
            lbl.SetValue(Grid.RowProperty, 0);
            lbl.SetValue(Grid.ColumnProperty, 1);
            lbl.BackgroundColor = (Color)Application.Current.Resources["WGRed"];
            lbl.Style = (Style)Application.Current.Resources["whiteLargeLabel"];
            lbl.Text = "";
            lbl.VerticalOptions = LayoutOptions.FillAndExpand;
            lbl.HorizontalOptions = LayoutOptions.FillAndExpand;
            lbl.HorizontalTextAlignment = TextAlignment.Start;
            lbl.VerticalTextAlignment = TextAlignment.Center;

            grdContent.Children.Add(lbl);

            lbl = new Label();
            lbl.SetValue(Grid.RowProperty, 0);
            lbl.SetValue(Grid.ColumnProperty, 2);
            lbl.BackgroundColor = (Color)Application.Current.Resources["WGRed"];
            lbl.Style = (Style)Application.Current.Resources["whiteLargeLabel"];
            lbl.Text = Model.Title;
            lbl.VerticalOptions = LayoutOptions.FillAndExpand;
            lbl.HorizontalOptions = LayoutOptions.FillAndExpand;
            lbl.HorizontalTextAlignment = TextAlignment.Start;
            lbl.VerticalTextAlignment = TextAlignment.Center;

            grdContent.Children.Add(lbl);
        }

        void AddFooter()
        {
            // Exit is built here and is not part of Model.Menu, so it appears after every listed
            // item.
            var ExitItem = new ComplianceLib.ViewModels.Menu.MenuItem()
            {
                Text = Language.ResX.AppResources.Exit,
                Image = Model.ExitImage
            };
            // The row is fixed at 22, one past the last grey filler row, so Exit stays at the
            // bottom however many items come before it. The returned row count is not used.
            AddMenuItem(ExitItem, 22);
        }
        /// <summary>
        /// Adds a grey label in column 0 for each row after the given one, up to row 21. The
        /// counter goes up before each label. For example, row 8 gives labels in rows 9 to 21, and
        /// a value of 21 or more adds nothing.
        /// </summary>
        void AddGreyFill(int row)
        {
            while (row < 21)
            {
                row++;
                Label lbl = new Label();
                lbl.SetValue(Grid.RowProperty, row);
                lbl.SetValue(Grid.ColumnProperty, 0);
                lbl.BackgroundColor = (Color)Application.Current.Resources["WGGrey"];
                lbl.Text = "";
                lbl.HorizontalOptions = LayoutOptions.FillAndExpand;
                lbl.VerticalOptions = LayoutOptions.FillAndExpand;
                grdContent.Children.Add(lbl);

            }

        }

        void BuildMenu()
        {
            // The grid is cleared first because Open rebuilds the menu each time. Without this, a
            // second Open would stack new controls on top of the old ones.
            grdContent.Children.Clear();
            AddMenuHeader();

            // Menu items start at row 1 because the header takes row 0.
            int row = 1;

            foreach (var item in Model.Menu)
            {
                // Adding the returned count puts the next item directly below this item and its
                // dividers.
                row += AddMenuItem(item, row);
            }
            AddGreyFill(row);
            AddFooter();
        }
    }
}
