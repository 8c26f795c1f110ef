/*
 * Builds the row template for the payment-card list in code. Each row is a grid with a card icon,
 * two bound labels, a check mark for the default card and a one-unit rule below. The constructor
 * gives the template a parentValues array holding this section, so FindByName and FindResource
 * search the section before falling back to the application. Tapping a row runs the list's
 * SelectPaymentMethodCommand with the row item's Id.
 */
using System.Collections.Generic;
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OfferDetailsSection : ContentView
    {
        public OfferDetailsSection()
        {
            InitializeComponent();
            // LoadDataTemplate is passed as a factory, so each realized cell gets fresh views.
            // parentValues is set in the initializer, before any row is built.
            PaymentCardList.ItemTemplate = new DataTemplate(new PaymentCardTemplate { parentValues = new object[] { this } }.LoadDataTemplate);
        }

        private sealed partial class PaymentCardTemplate
        {
            /// <summary>
            /// These are ordered lookup scopes, and the first match wins in both helpers.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                var topGrid = new Grid();
                // Row 0 (44) holds the content and row 1 (1) holds the rule. The columns are icon
                // (45), labels (remaining width) and check mark (30).
                topGrid.RowDefinitions.Add(new RowDefinition { Height = 44 });
                topGrid.RowDefinitions.Add(new RowDefinition { Height = 1 });
                topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 45 });
                topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = 30 });

                var tapGesture = new TapGestureRecognizer();
                // The command binding uses the named PaymentCardList as its source, so the command
                // comes from the list's binding context rather than the row item. The parameter
                // binds to the item's Id, which tells the command which card was tapped.
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty,
                    new Binding("BindingContext.SelectPaymentMethodCommand", source: FindByName("PaymentCardList")));
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("Id"));
                topGrid.GestureRecognizers.Add(tapGesture);

                var cardIcon = new SvgCachedImage
                {
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(5),
                    Aspect = Aspect.AspectFit
                };
                cardIcon.SetBinding(CachedImage.SourceProperty, new Binding("IconSource"));
                // No row or column is set, so the icon takes the defaults: row 0, column 0.
                topGrid.Children.Add(cardIcon);

                var labelsLayout = new StackLayout
                {
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 2
                };
                Grid.SetColumn(labelsLayout, 1);

                var cardLabel = new Label
                {
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                cardLabel.SetBinding(Label.TextProperty, new Binding("CardLabel"));
                labelsLayout.Children.Add(cardLabel);

                var cardDateLabel = new Label
                {
                    TextColor = (Color)FindResource("LightTextColor"),
                    FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
                };
                cardDateLabel.SetBinding(Label.TextProperty, new Binding("CardShortDateLabel"));
                labelsLayout.Children.Add(cardDateLabel);
                topGrid.Children.Add(labelsLayout);

                var checkedIcon = new SvgCachedImage
                {
                    Aspect = Aspect.AspectFit,
                    HeightRequest = 22,
                    WidthRequest = 22,
                    Margin = new Thickness(5),
                    VerticalOptions = LayoutOptions.Center
                };
                // A fixed embedded SVG is converted from its resource string here, unlike the
                // bound card icon.
                checkedIcon.SetValue(CachedImage.SourceProperty,
                    new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString("resource://selvino.Assets.icons.checkedIcon.svg"));
                // Visible only while the item's IsDefault is true.
                checkedIcon.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsDefault"));
                Grid.SetColumn(checkedIcon, 2);
                // The tint recolors the SVG with the accent color. The resource must be a string,
                // or the cast throws.
                checkedIcon.Transformations.Add(new TintTransformation
                {
                    HexColor = (string)FindResource("AppAccentBlackColorString"),
                    EnableSolidColor = true
                });
                topGrid.Children.Add(checkedIcon);

                var rule = new BoxView
                {
                    BackgroundColor = (Color)FindResource("RuleColor"),
                    VerticalOptions = LayoutOptions.End,
                    HeightRequest = 1
                };
                Grid.SetRow(rule, 1);
                // Spans all three columns so the rule runs the full row width.
                Grid.SetColumnSpan(rule, 3);
                topGrid.Children.Add(rule);

                return topGrid;
            }

            private object FindByName(string name)
            {
                // Only bindable parents that carry a name scope are searched. A null result moves
                // on to the next parent, and running out of parents throws, so a missing name
                // fails while the row is being built.
                foreach (var parent in parentValues)
                {
                    if (parent is BindableObject bindable && NameScope.GetNameScope(bindable) is INameScope scope)
                    {
                        var found = scope.FindByName(name);
                        if (found != null)
                            return found;
                    }
                }
                throw new KeyNotFoundException($"Can not find the object referenced by {name}");
            }

            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    // Section resources come first and application resources second. A key found
                    // in neither place throws.
                    if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        return value;
                }
                if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                    return appValue;
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
