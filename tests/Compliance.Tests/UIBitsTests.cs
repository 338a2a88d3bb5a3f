/*
 * Tests for the UIBits controls, popups and page factory, each built with no app running after the
 * constructor starts the Forms host. Each test builds a control, drives it the way a user or XAML
 * would (setting bindable properties, typing text, sending Completed or Clicked), then reads the
 * child views straight out of its layout to check the result. The popup tests share
 * PopupNavigation's stack and wait on FormsHost.RunUntil for work that finishes later, so each
 * must leave the stack empty for the next test.
 */
using System.Linq;
using System.Threading;
using Rg.Plugins.Popup.Services;
using UIBits.Controls;
using Xamarin.Forms;
using Xunit;

namespace Compliance.Tests
{
    public class UIBitsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so the host is set up before each one.
        /// </summary>
        public UIBitsTests()
        {
            FormsHost.Init();
        }

        [Fact]
        public void TitleWithBack_shows_the_title_bound_from_its_screen()
        {
            var bar = new TitleWithBack();
            var screen = new ContentPage { Title = "Hibernate", Content = bar };
            // The page becomes its own context, so the bar inherits it and its label binds to
            // Title; the change below checks that the binding stays live.
            screen.BindingContext = screen;
            var label = ((Grid)bar.Content).Children.OfType<Label>().Single();
            Assert.Equal("Hibernate", label.Text);

            screen.Title = "Reset";
            Assert.Equal("Reset", label.Text);
        }

        [Fact]
        public void SwitchWithNoLabel_captions_set_in_code_reach_the_labels_and_a_flip_reaches_the_binding()
        {
            var sw = new SwitchWithNoLabel();
            var source = new Switch();
            // The inner switch is flipped, not the source, so the assertion on source only holds
            // if this binding carries values back to its source.
            sw.SetBinding(SwitchWithNoLabel.isToggledProperty, new Binding(nameof(Switch.IsToggled), source: source));
            var parts = ((StackLayout)sw.Content).Children;

            // Captions are set after the binding, as code would, to show that the property setters
            // reach the labels: the off caption sits left of the switch and the on caption right
            // of it.
            sw.OnText = "Inhibit";
            sw.OffText = "Warn";
            ((Switch)parts[1]).IsToggled = true;

            Assert.Equal("Warn", ((Label)parts[0]).Text);
            Assert.Equal("Inhibit", ((Label)parts[2]).Text);
            Assert.Equal("Inhibit", sw.GetValue(SwitchWithNoLabel.OnTextProperty));
            Assert.True(source.IsToggled);
        }

        [Fact]
        public void NumericTextBox_keeps_the_decimals_its_digits_allow_when_set_as_XAML_does()
        {
            var box = new CustomNumericTextBox { Minimum = 0, Maximum = 100 };
            // Set through the bindable property, as XAML does, rather than through a CLR setter.
            box.SetValue(CustomNumericTextBox.MaximumNumberDecimalDigitsProperty, 2);

            // The text is formatted in the current culture, so the test passes in any culture;
            // after Completed, "3.46" must come back as 3.46 with two decimals.
            box.Text = 3.46.ToString();
            box.SendCompleted();

            Assert.Equal(3.46, box.Value);
            Assert.Equal(3.46.ToString("F2"), box.Text);
        }

        [Fact]
        public void NumericTextBox_reads_a_typed_comma_as_the_decimal_mark_where_the_culture_uses_a_point()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The invariant culture uses a point; the finally block restores the culture so the
            // tests that follow, run one at a time, see the original.
            System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            try
            {
                var box = new CustomNumericTextBox { Minimum = 0, Maximum = 100 };
                box.SetValue(CustomNumericTextBox.MaximumNumberDecimalDigitsProperty, 2);
                box.Text = "1,5";
                box.SendCompleted();
                Assert.Equal(1.5, box.Value);
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PasswordEntry_edits_its_model_and_shows_the_text_on_the_eye_button()
        {
            var control = new PasswordEntry();
            var model = new PasswordEntryModel();
            control.Model = model;
            string changed = null;
            model.PropertyChanged += (s, e) => changed = e.PropertyName;

            // Typing into the entry must flow through to Password and raise its change under that
            // name.
            model.Entry.Text = "1234";
            Assert.Equal("1234", model.Password);
            Assert.Equal(nameof(PasswordEntryModel.Password), changed);
            Assert.True(model.Entry.IsPassword);

            var eye = ((Grid)control.Content).Children.OfType<Button>().Single();
            ((IButtonController)eye).SendClicked();
            Assert.False(model.HidePassword);
            Assert.False(model.Entry.IsPassword);
            // The open eye comes from the embedded assets.
            Assert.NotNull(((StreamImageSource)eye.ImageSource).Stream(CancellationToken.None).Result);
        }

        [Fact]
        public void A_yes_no_alert_is_pushed_and_answering_it_removes_it_and_runs_the_answer()
        {
            string answer = null;
            // The last action is the yes action; the button clicked below must run it.
            AlertPopup.ShowAlertYesNo("Delete all", "Delete all logs?", ALERT_TYPE.NORMAL, () => answer = "no", () => answer = "yes");

            var alert = Assert.IsType<AlertPopup>(Assert.Single(PopupNavigation.Instance.PopupStack));
            var buttons = ((StackLayout)alert.Content).Children.OfType<StackLayout>().Single().Children.Cast<Button>().ToList();
            // A yes/no alert hides the first of its three buttons and shows the other two.
            Assert.Equal(new[] { false, true, true }, buttons.Select(b => b.IsVisible));
            ((IButtonController)buttons[2]).SendClicked();

            // The answer arrives later, so the host is pumped until it is set, not checked at
            // once.
            Assert.True(FormsHost.RunUntil(() => answer != null));
            Assert.Equal("yes", answer);
            Assert.Empty(PopupNavigation.Instance.PopupStack);
        }

        [Fact]
        public void An_alert_with_an_auto_close_time_goes_by_itself_after_those_seconds()
        {
            AlertPopup.ShowBusyAlert("Change Password", "Passwords saved", 1);
            Assert.Single(PopupNavigation.Instance.PopupStack);

            // The close time is one second: a 0.8-second wait must still find the popup, and a
            // further three seconds must see it gone.
            Assert.False(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.Count == 0, 0.8));
            Assert.True(FormsHost.RunUntil(() => PopupNavigation.Instance.PopupStack.Count == 0, 3));
        }

        [Fact]
        public void PageFactory_builds_a_view_once_and_finds_it_again_by_its_type_name()
        {
            var view = PageFactory.Instance.GetView<TapPrompt>();

            Assert.IsType<TapPrompt>(view);
            Assert.Same(view, PageFactory.Instance.GetView<TapPrompt>());
            Assert.Same(view, PageFactory.Instance.GetView("UIBits.Controls.TapPrompt"));
            // Lookup by name only returns a view already built; it never builds one.
            Assert.Null(PageFactory.Instance.GetView("UIBits.Controls.TitleOnly"));
        }
    }
}
