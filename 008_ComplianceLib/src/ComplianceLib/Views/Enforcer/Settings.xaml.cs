/*
 * Builds the enforcer settings page as expandable sections, each holding a child view that is also
 * a page. On the first Open the sections are built on a background task and the child pages are
 * collected into _pages; later Opens reuse them. Either way, each child page is opened with a
 * freshly loaded EnforcerSetup, and the model is then opened with the page list. Close shuts the
 * model and then each child page.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Compliance.Data;
using Compliance.Interfaces;
using Compliance.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.XForms.Expander;
using System.Diagnostics.CodeAnalysis;
using ComplianceDebug;
using Language.ResX;

namespace ComplianceLib.Views.Enforcer
{
	[SuppressMessage("br", "XFOUT005", Justification = "IDE Path Errors")]
	public partial class Settings : ContentView, IPage
    {
	    /// <summary>
	    /// Filled by CreateSetup and null until the first build starts, so a Close before then
	    /// closes no child pages.
	    /// </summary>
	    private List<IPage> _pages;
	    public ViewModels.Enforcer.Settings Model { get; set; }

	    public Settings()
        {
            InitializeComponent();

		    Model = new ViewModels.Enforcer.Settings();
	        BindingContext = Model;
        }

	    public async void Open(IPageContainer pageContainer, object page_data)
        {
            // Loaded anew on every Open and passed to each child page as its page data.
            EnforcerSetup setup = await EnforcerSetup.Load();
            if (_pages != null && _pages.Count > 0)
            {
                foreach (IPage page in _pages)
                {
                    page.Open(pageContainer, setup);
                }

                Model.Open(pageContainer, _pages);
            }
            else
            {
                // The build runs off the UI thread and is not awaited, so Open returns before the
                // sections exist; the model opens on the main thread only after CreateView has
                // filled _pages.
                _ = Task.Run(async () =>
                {
                    await CreateView(pageContainer, setup);
                    await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => Model.Open(pageContainer, _pages));
                });
            }

        }

        public void Close()
        {
            Model.Close();

            if (_pages != null)
            {
                foreach (IPage page in _pages)
                {
                    page.Close();
                }
            }
        }

	    private async Task CreateView(IPageContainer pageContainer, object page_data)
        {
            StackLayout stack = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = new LayoutOptions { Alignment = LayoutAlignment.Fill, Expands = true }
            };

            // Created here so that CreateSetup has a list to add each opened child page to.
            _pages = new List<IPage>();

	        DiagnosticLimits diagnosticLimits = new DiagnosticLimits();
            var view = CreateSetup(AppResources.DiagnosticLimits, diagnosticLimits, pageContainer, page_data);
	        stack.Children.Add(view);

	        Setup setup = new Setup();
	        view = CreateSetup(AppResources.Enforcer_Setup, setup, pageContainer, page_data);
	        stack.Children.Add(view);

            // The finished layout is attached to the scroll view only on the main thread, while
            // the controls above are built on the calling thread.
            await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => {
	            mScrollView.Content = stack;
	        });
	    }

        private View CreateSetup(string title, ContentView s, IPageContainer pageContainer, object page_data)
        {
            Log.Debug("Creating setup " + title);
            var exp = new SfExpander();
            exp.Expanded += Exp_Expanded;

            var grid = new Grid()
            {
                HeightRequest = 40
            };

            var label = new Label()
            {
                Style = (Style)Application.Current.Resources["whiteLabel"],
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                Text = title
            };

            grid.Children.Add(label);

            exp.Header = grid;

            StackLayout sw2 = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 6, 0, 6)
            };

            Log.Debug("Created view " + s.GetType().Name);
            sw2.Children.Add(s);
            // Children that are not pages are still shown but are neither opened nor tracked in
            // _pages.
            var page = s as IPage;
            if (page != null)
            {
                Log.Debug("Open view " + s.GetType().Name);
                page.Open(pageContainer, page_data);
                Log.Debug("Opened view " + s.GetType().Name);
                _pages.Add(page);
            }
            exp.Content = sw2;
            return exp;
        }

        private void Exp_Expanded(object sender, ExpandedAndCollapsedEventArgs e)
        {
            // Scrolls without animation so that the expanded section's content starts at the top;
            // the returned task is not awaited.
            mScrollView.ScrollToAsync((sender as SfExpander).Content, ScrollToPosition.Start, false);
        }
	}
}
