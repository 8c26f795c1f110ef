using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using selvino.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SegmentedOffersSection : ContentView
    {
        /// <summary>
        /// Builds the template for one offer row: a 2-row grid (25 header, 72 route) with columns
        /// Auto | Star | Auto | 40. Elements bind to paths under "Offer", so each cell's
        /// BindingContext must be an item exposing an Offer property.
        /// </summary>
        private object CreateOfferCell()
        {
            var offerGrid = new Grid();
            offerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
            offerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });
            offerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            offerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            offerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            offerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            // The grid and the outer card each get their own tap recognizer bound to the same
            // command, so a tap anywhere on the card opens the details.
            offerGrid.GestureRecognizers.Add(CreateOfferDetailsTap());

            var companyLabel = new Label
            {
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                FontFamily = (string)FindResource("BoldFontName"),
                Margin = new Thickness(10, 0)
            };
            companyLabel.SetBinding(Label.TextProperty, "Offer.CompanyDetails.Name");
            // Spans columns 0 and 1 so a long operator name can run past the narrow departure
            // column.
            Grid.SetColumnSpan(companyLabel, 2);
            offerGrid.Children.Add(companyLabel);

            var priceLabel = new Label
            {
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                HorizontalOptions = LayoutOptions.End
            };
            priceLabel.SetBinding(Label.FormattedTextProperty, "Offer.TotalPriceLabel");
            // Spans columns 0 to 2 and aligns to the end, sharing row 0 with the company label;
            // the price sits at the right edge of the route area, left of the details column.
            Grid.SetColumnSpan(priceLabel, 3);
            offerGrid.Children.Add(priceLabel);

            var departureStack = new StackLayout
            {
                Spacing = 0,
                Padding = new Thickness(10, 0, 0, 0)
            };
            Grid.SetRow(departureStack, 1);
            Grid.SetColumn(departureStack, 0);

            var pickupDateLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = 12,
                FontFamily = (string)FindResource("BoldFontName"),
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                HorizontalOptions = LayoutOptions.Start
            };
            pickupDateLabel.SetBinding(Label.TextProperty, "Offer.PickupDate");
            departureStack.Children.Add(pickupDateLabel);

            var pickupTimeLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = 21,
                FontFamily = (string)FindResource("BoldFontName"),
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                HorizontalOptions = LayoutOptions.Start
            };
            pickupTimeLabel.SetBinding(Label.TextProperty, "Offer.PickupTime");
            departureStack.Children.Add(pickupTimeLabel);

            var departureLabel = new Label
            {
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                FontFamily = (string)FindResource("RegularFontName"),
                FontSize = 12,
                Margin = new Thickness(0, 1, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation,
                HorizontalOptions = LayoutOptions.Start
            };
            // The text is resolved once when the cell is built, not bound to a changing source, so
            // a language change does not update cells already created.
            departureLabel.SetBinding(Label.TextProperty, CreateLocalizedBinding("Departure"));
            departureStack.Children.Add(departureLabel);
            offerGrid.Children.Add(departureStack);

            var routeLine = new BoxView
            {
                HeightRequest = 2,
                BackgroundColor = Color.FromHex("#B2B2B2"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(20, 0)
            };
            // The line, both end points and the two shuttle images all share row 1, column 1;
            // children added later are drawn on top, so the shuttle icon must stay after its
            // circle background and both after the line.
            Grid.SetRow(routeLine, 1);
            Grid.SetColumn(routeLine, 1);
            offerGrid.Children.Add(routeLine);

            var startPoint = CreateRouteImage("resource://selvino.Assets.maki.circle-stroked-15.svg", 15, "#B2B2B2", LayoutOptions.Start);
            // The 5-unit side margin keeps the 15-unit markers inside the 20-unit line margin, so
            // each marker covers the line's end.
            startPoint.Margin = new Thickness(5, 0);
            offerGrid.Children.Add(startPoint);

            var endPoint = CreateRouteImage("resource://selvino.Assets.maki.circle-15.svg", 15, "#B2B2B2", LayoutOptions.End);
            endPoint.Margin = new Thickness(5, 0);
            offerGrid.Children.Add(endPoint);

            // A 48-unit ring behind a 32-unit shuttle leaves 8 units of ring visible on each side.
            offerGrid.Children.Add(CreateRouteImage("resource://selvino.Assets.buttons.circle-thin-border.svg", 48, "#000000", LayoutOptions.Center));
            offerGrid.Children.Add(CreateRouteImage("resource://selvino.Assets.buttons.shuttle.svg", 32, "#000000", LayoutOptions.Center));

            var arrivalStack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Spacing = 0,
                Padding = new Thickness(0, 0, 10, 0)
            };
            Grid.SetRow(arrivalStack, 1);
            Grid.SetColumn(arrivalStack, 2);

            var arrivalDateLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = 12,
                FontFamily = (string)FindResource("BoldFontName"),
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                HorizontalOptions = LayoutOptions.End
            };
            arrivalDateLabel.SetBinding(Label.TextProperty, "Offer.ArrivalDate");
            arrivalStack.Children.Add(arrivalDateLabel);

            var arrivalTimeLabel = new Label
            {
                VerticalOptions = LayoutOptions.Center,
                FontSize = 21,
                FontFamily = (string)FindResource("BoldFontName"),
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                HorizontalOptions = LayoutOptions.End
            };
            arrivalTimeLabel.SetBinding(Label.TextProperty, "Offer.ArrivalTime");
            arrivalStack.Children.Add(arrivalTimeLabel);

            var arrivalLabel = new Label
            {
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                FontFamily = (string)FindResource("RegularFontName"),
                Margin = new Thickness(0, 1, 0, 0),
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.End
            };
            arrivalLabel.SetBinding(Label.TextProperty, CreateLocalizedBinding("Arrival"));
            arrivalStack.Children.Add(arrivalLabel);
            offerGrid.Children.Add(arrivalStack);

            var detailsGrid = new Grid
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center
            };
            // Column 3 is fixed at 40 units, which matches the inner 10 + 30 columns exactly; the
            // grid spans both rows so the icon centres on the whole card height.
            Grid.SetColumn(detailsGrid, 3);
            Grid.SetRow(detailsGrid, 0);
            Grid.SetRowSpan(detailsGrid, 2);
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            var dottedLine = new SvgCachedImage
            {
                Source = (ImageSource)FindResource("VerticalDottedLine"),
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            // Solid-colour tint replaces every drawn colour with the accent colour, whatever
            // colours the SVG holds.
            dottedLine.Transformations.Add(new TintTransformation
            {
                HexColor = (string)FindResource("AppAccentBlackColorString"),
                EnableSolidColor = true
            });
            detailsGrid.Children.Add(dottedLine);

            var detailsIcon = new SvgCachedImage
            {
                Source = CreateSvgSource("resource://selvino.Assets.icons.detailsIcon.svg"),
                Aspect = Aspect.AspectFit,
                HeightRequest = 16,
                WidthRequest = 16,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(detailsIcon, 1);
            detailsIcon.Transformations.Add(new TintTransformation
            {
                HexColor = (string)FindResource("AppAccentBlackColorString"),
                EnableSolidColor = true
            });
            detailsGrid.Children.Add(detailsIcon);
            offerGrid.Children.Add(detailsGrid);

            var offerCard = new ContentView
            {
                ClassId = "Offers",
                BackgroundColor = Color.White,
                Margin = new Thickness(15, 10),
                Padding = new Thickness(10, 10, 10, 10),
                Content = offerGrid
            };
            // The card fills the whole cell, so this recognizer also covers the padding around the
            // grid.
            offerCard.GestureRecognizers.Add(CreateOfferDetailsTap());

            return new ViewCell { View = offerCard };
        }

        /// <summary>
        /// The command comes from the list's BindingContext, not the cell's, because a cell's
        /// BindingContext is the row item. The parameter "." passes the tapped item itself. This
        /// needs OffersList to exist when the cell is created.
        /// </summary>
        private TapGestureRecognizer CreateOfferDetailsTap()
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OfferDetailsCommand", source: OffersList));
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            return tap;
        }

        private static SvgCachedImage CreateRouteImage(string source, double size, string tint, LayoutOptions horizontalOptions)
        {
            var image = new SvgCachedImage
            {
                Source = CreateSvgSource(source),
                Aspect = Aspect.AspectFit,
                HeightRequest = size,
                WidthRequest = size,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = horizontalOptions
            };
            Grid.SetRow(image, 1);
            Grid.SetColumn(image, 1);
            image.Transformations.Add(new TintTransformation { HexColor = tint, EnableSolidColor = true });
            return image;
        }

        private static ImageSource CreateSvgSource(string source)
        {
            return (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString(source);
        }

        private static BindingBase CreateLocalizedBinding(string key)
        {
            // ProvideValue is called with a null service provider, so this only works while
            // LocalizeExtension never reads the provider.
            var text = ((IMarkupExtension)new LocalizeExtension { Key = key }).ProvideValue(null);
            // Binding "." to a fixed source gives the label that string no matter what the cell's
            // BindingContext is.
            return new Binding(".", source: text);
        }

        /// <summary>
        /// Looks in this view's own dictionary first, then falls back to the application
        /// dictionary. The indexer there throws KeyNotFoundException if the key is missing at both
        /// levels.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
