using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using selvino.Resources;
using SharedForms.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SegmentedOffersSection : ContentView
    {
        public SegmentedOffersSection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds one offer row in code: a 100-unit logo and rating column beside a details column,
        /// over two rows of 50 and 35 units. Each call returns a new cell with its own views and
        /// bindings.
        /// </summary>
        private ViewCell CreateOfferCell()
        {
            var logoImage = new SvgCachedImage
            {
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(10, 0)
            };
            logoImage.SetBinding(SvgCachedImage.SourceProperty, "Offer.CompanyDetails.LogoUrl");

            var ratingLabel = new Label
            {
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = FindResource<Color>("RatingLabelColor")
            };
            ratingLabel.SetBinding(Label.TextProperty, new Binding("Offer.CompanyDetails.Rating",
                converter: FindResource<IValueConverter>("CompanyRatingLabelConverter")));

            var ratingControl = new RatingControl
            {
                HorizontalOptions = LayoutOptions.Center
            };
            // Star size and read-only mode are set through SetValue on the control's bindable
            // properties.
            ratingControl.SetValue(RatingControl.IsEditableProperty, false);
            ratingControl.SetValue(RatingControl.StarHeightProperty, 14d);
            ratingControl.SetValue(RatingControl.StarWidthProperty, 14d);
            ratingControl.SetBinding(RatingControl.RatingProperty, "Offer.CompanyDetails.Rating");

            var ratingLayout = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.End
            };
            // The cell's own binding context is the row item, so list-level flags are read through
            // the list's BindingContext by binding to OffersList as the source.
            ratingLayout.SetBinding(IsVisibleProperty, new Binding("BindingContext.IsOfferRatingVisible", source: OffersList));
            ratingLayout.Children.Add(ratingLabel);
            ratingLayout.Children.Add(ratingControl);
            Grid.SetRow(ratingLayout, 1);

            var companyNameLabel = new Label
            {
                FontFamily = FindResource<string>("BoldFontName"),
                TextColor = FindResource<Color>("AppAccentBlackColor")
            };
            companyNameLabel.SetBinding(Label.TextProperty, new Binding("Offer.CompanyDetails.Name",
                converter: FindResource<IValueConverter>("ToUpperCaseConverter")));

            var clockImage = new SvgCachedImage
            {
                Source = SvgResource("resource://selvino.Assets.icons.clockIcon.svg"),
                Aspect = Aspect.AspectFit,
                HeightRequest = 16,
                WidthRequest = 16,
                VerticalOptions = LayoutOptions.Center
            };
            // The clock icon and pickup time are both shown only for later trips. Each carries its
            // own binding to the same flag.
            clockImage.SetBinding(IsVisibleProperty, new Binding("BindingContext.OrderViewModelParameters.TravelLater", source: OffersList));
            // Tinting with a solid color recolors the whole SVG in the theme color, whatever
            // colors the file defines.
            clockImage.Transformations.Add(new TintTransformation
            {
                HexColor = FindResource<string>("AppAccentBlackColorString"),
                EnableSolidColor = true
            });

            var pickupTimeLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                TextColor = FindResource<Color>("AppAccentBlackColor")
            };
            pickupTimeLabel.SetBinding(Label.TextProperty, new Binding("Offer.PickupTimeLabel",
                converter: FindResource<IValueConverter>("ToUpperCaseConverter")));
            pickupTimeLabel.SetBinding(IsVisibleProperty, new Binding("BindingContext.OrderViewModelParameters.TravelLater", source: OffersList));

            var pickupLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal
            };
            pickupLayout.Children.Add(clockImage);
            pickupLayout.Children.Add(pickupTimeLabel);

            var detailsLayout = new StackLayout();
            detailsLayout.Children.Add(companyNameLabel);
            detailsLayout.Children.Add(pickupLayout);
            Grid.SetColumn(detailsLayout, 1);

            var priceLabel = new Label
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.Start
            };
            // This binds FormattedText, so Offer.TotalPriceLabel is expected to supply formatted
            // text rather than a plain string.
            priceLabel.SetBinding(Label.FormattedTextProperty, "Offer.TotalPriceLabel");
            Grid.SetRow(priceLabel, 1);
            Grid.SetColumn(priceLabel, 1);

            var batteryImage = new SvgCachedImage
            {
                VerticalOptions = LayoutOptions.Center,
                HeightRequest = 22,
                Source = SvgResource("resource://selvino.Assets.icons.batteryIcon.svg")
            };
            batteryImage.Transformations.Add(new TintTransformation
            {
                HexColor = FindResource<string>("GreenColorString"),
                EnableSolidColor = true
            });

            var electricCarLabel = new Label
            {
                Text = (string)((IMarkupExtension)new LocalizeExtension { Key = "ElectricCar" }).ProvideValue(null),
                VerticalOptions = LayoutOptions.Center,
                TextColor = FindResource<Color>("GreenColor")
            };
            Grid.SetColumn(electricCarLabel, 1);

            var electricVehicleGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            // This path is relative to the row item, not to Offer, unlike the other row bindings.
            electricVehicleGrid.SetBinding(IsVisibleProperty, "IsElectricVehicle");
            electricVehicleGrid.Children.Add(batteryImage);
            electricVehicleGrid.Children.Add(electricCarLabel);
            Grid.SetColumn(electricVehicleGrid, 1);
            Grid.SetRow(electricVehicleGrid, 0);
            // Spanning both rows lets the electric-vehicle badge and the details icon sit together
            // in the right side of the details column, with End and Start alignment keeping them
            // apart.
            Grid.SetRowSpan(electricVehicleGrid, 2);

            var detailsImage = new SvgCachedImage
            {
                Source = SvgResource("resource://selvino.Assets.icons.detailsIcon.svg"),
                Aspect = Aspect.AspectFit,
                HeightRequest = 16,
                WidthRequest = 16,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            detailsImage.Transformations.Add(new TintTransformation
            {
                HexColor = FindResource<string>("AppAccentBlackColorString"),
                EnableSolidColor = true
            });

            var discountLabel = new Label
            {
                TextColor = FindResource<Color>("AppAccentBlackColor"),
                FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            discountLabel.SetBinding(Label.TextProperty, "Offer.DiscountLabel");

            // The rotation and negative translations shift the badge up and to the left, so it
            // overlaps the corner of the details icon. Both views share the same grid cell, and
            // because the badge is added second it draws on top.
            var discountBadge = new ContentView
            {
                BackgroundColor = FindResource<Color>("DiscountBackgroundColor"),
                Rotation = 10,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TranslationX = -22,
                TranslationY = -8,
                Padding = new Thickness(3, 1),
                Content = discountLabel
            };
            // The badge is shown only when the offer reports a discount. The label inside it is
            // bound separately to the discount text.
            discountBadge.SetBinding(IsVisibleProperty, "Offer.HasDiscount");

            var detailsGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            detailsGrid.Children.Add(detailsImage);
            detailsGrid.Children.Add(discountBadge);
            Grid.SetColumn(detailsGrid, 1);
            Grid.SetRow(detailsGrid, 0);
            Grid.SetRowSpan(detailsGrid, 2);

            var offerGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = 50 },
                    new RowDefinition { Height = 35 }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 100 },
                    new ColumnDefinition { Width = GridLength.Star }
                }
            };
            // The grid and its outer container each get their own recognizer instance rather than
            // sharing one.
            offerGrid.GestureRecognizers.Add(CreateOfferTapGesture());
            offerGrid.Children.Add(logoImage);
            offerGrid.Children.Add(ratingLayout);
            offerGrid.Children.Add(detailsLayout);
            offerGrid.Children.Add(priceLabel);
            offerGrid.Children.Add(electricVehicleGrid);
            offerGrid.Children.Add(detailsGrid);

            var offerView = new ContentView
            {
                BackgroundColor = Color.White,
                ClassId = "Offers",
                Margin = new Thickness(15, 10),
                Padding = new Thickness(0, 10, 10, 10),
                Content = offerGrid
            };
            // This second recognizer also covers taps on the margin and padding around the grid.
            offerView.GestureRecognizers.Add(CreateOfferTapGesture());

            return new ViewCell { View = offerView };
        }

        private TapGestureRecognizer CreateOfferTapGesture()
        {
            var tapGesture = new TapGestureRecognizer();
            // The command lives on the list's view model, not on the row item, so it is bound
            // through OffersList. The parameter "." passes the row item itself, so the command
            // receives the tapped offer.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OfferDetailsCommand", source: OffersList));
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            return tapGesture;
        }

        private static ImageSource SvgResource(string resource)
        {
            return (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString(resource);
        }

        private T FindResource<T>(string key)
        {
            // Resources defined on this view take precedence over application resources with the
            // same key.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (T)value;

            // Falls back to the application-wide dictionary. The indexer throws if the key is
            // missing there too, and the cast throws if the stored value is not a T.
            return (T)Application.Current.Resources[key];
        }
    }
}
