/*
 * Builds in code a section with a horizontal strip of selectable category badges, an optional
 * category description and a list of offer cards, and covers all of it with a looping loading
 * animation while the bound view model reports loading. The list picks among four cell templates
 * (active, disabled, NorviRia and header) through an OfferTemplateSelector, and each template
 * factory builds a new ViewCell every time the list asks for one. Cells bind to their own list
 * item. They reach section-level values such as OfferDetailsCommand, IsOfferRatingVisible and
 * TravelLater by binding to the BindingContext of OffersList, so that field must be assigned
 * before any cell is built. Colors, fonts and converters are read from the section's own resource
 * dictionary first and from the application's dictionary otherwise.
 */
using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using Lottie.Forms;
using selvino.Resources;
using Shared.Forms.TemplateSelectors;
using SharedForms.Controls;
using SharedForms.Views.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SegmentedOffersSection : ContentView
    {
        /// <summary>
        /// Embedded SVG path used by every category item for both its selected and unselected
        /// circle; CreateCircleSource turns it into a new ImageSource on each call.
        /// </summary>
        private const string CircleImageResource = "resource://selvino.Assets.buttons.circle.svg";

        /// <summary>
        /// Assigned once in InitializeComponent and registered in the name scope under
        /// "OffersList". Cell factories pass it as a binding Source so that those bindings read the
        /// section's view model rather than the cell's item.
        /// </summary>
        private ListView OffersList;

        public SegmentedOffersSection()
        {
            // The whole view tree is built here in code, so a BindingContext the caller sets later
            // flows down to every binding below.
            InitializeComponent();
        }

        /// <summary>
        /// Fills the local resource dictionary first, because the cell factories look up
        /// converters, colors and templates from it through FindResource. It then builds a
        /// three-row grid: an auto-height horizontal category strip, an auto-height description
        /// label, and a star-height offers list that takes the remaining space. The loading overlay
        /// spans all three rows and is added last, so it is drawn above the others while IsLoading
        /// is true. Padding, categories, description text and visibility, and the list items all
        /// bind by path to this view's BindingContext.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            Resources = resources;

            resources.Add("VerticalDottedLine", ImageSource.FromFile("VerticalDottedLine.png"));
            resources.Add("CompanyRatingLabelConverter", new CompanyRatingLabelConverter());
            resources.Add("TextPadderConverter", new TextPadderConverter());
            resources.Add("ToUpperCaseConverter", new ToUpperCaseConverter());
            resources.Add("DiscountBackgroundColor", Color.FromHex("#FBCE09"));
            resources.Add("GreenColorString", "#1C8743");
            resources.Add("GreenColor", Color.FromHex("#1C8743"));

            var activeOfferTemplate = new DataTemplate(CreateActiveOfferCell);
            resources.Add("ActiveOfferTemplate", activeOfferTemplate);

            var disabledOfferTemplate = CreateDisabledOfferTemplate();
            resources.Add("DisabledOfferTemplate", disabledOfferTemplate);

            var norviRiaOfferTemplate = new DataTemplate(CreateNorviRiaOfferCell);
            resources.Add("NorviRiaOfferTemplate", norviRiaOfferTemplate);

            var headerOfferTemplate = new DataTemplate(CreateHeaderOfferCell);
            resources.Add("HeaderOfferTemplate", headerOfferTemplate);

            var offerTemplateSelector = new OfferTemplateSelector
            {
                ActiveOfferTemplate = activeOfferTemplate,
                DisabledOfferTemplate = disabledOfferTemplate,
                HeaderOfferTemplate = headerOfferTemplate,
                NorviRiaOfferTemplate = norviRiaOfferTemplate
            };
            resources.Add("OfferTemplateSelector", offerTemplateSelector);

            BackgroundColor = Color.FromHex("#F6F6F6");

            var grid = new Grid();
            grid.SetBinding(Xamarin.Forms.Layout.PaddingProperty, "BottomSectionPadding");
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            var categoriesScroll = new ScrollView { Orientation = ScrollOrientation.Horizontal };
            Grid.SetRow(categoriesScroll, 0);

            var categoriesLayout = new BindableStackLayout
            {
                Margin = new Thickness(15, 0),
                HorizontalOptions = LayoutOptions.Center
            };
            categoriesLayout.SetValue(StackLayout.OrientationProperty, StackOrientation.Horizontal);
            categoriesLayout.SetBinding(BindableStackLayout.ItemsSourceProperty, "ProductCategories");

            var categoryTemplate = CreateCategoryItemTemplate();
            categoriesLayout.SetValue(BindableStackLayout.ItemTemplateProperty, categoryTemplate);

            categoriesScroll.Content = categoriesLayout;
            grid.Children.Add(categoriesScroll);

            var categoryDescriptionLabel = new Label
            {
                Margin = new Thickness(15, 0, 15, 5),
                TextColor = (Color)Application.Current.Resources["AppAccentBlackColor"]
            };
            Grid.SetRow(categoryDescriptionLabel, 1);
            categoryDescriptionLabel.SetBinding(IsVisibleProperty, "IsCategoryDescriptionLabelVisible");
            categoryDescriptionLabel.SetBinding(Label.TextProperty, "SelectedSegmentedOfferCategoryDescription");
            grid.Children.Add(categoryDescriptionLabel);

            OffersList = new ListView
            {
                HasUnevenRows = true,
                BackgroundColor = Color.Transparent,
                ItemTemplate = offerTemplateSelector,
                SeparatorVisibility = SeparatorVisibility.None,
                StyleId = "OffersList"
            };
            Grid.SetRow(OffersList, 2);
            OffersList.SetBinding(ListView.ItemsSourceProperty, "SegmentedOfferListItems");
            grid.Children.Add(OffersList);

            var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("OffersList", OffersList);

            var loadingAnimation = new AnimationView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Animation = (string)Application.Current.Resources["LoadingIndicatorLottie"],
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            loadingAnimation.SetValue(AnimationView.LoopProperty, true);
            loadingAnimation.SetValue(AnimationView.AutoPlayProperty, true);

            var loadingIndicatorHolder = new ContentView
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                HeightRequest = 100,
                WidthRequest = 100,
                Content = loadingAnimation
            };

            var loadingOverlay = new ContentView
            {
                Padding = new Thickness(50),
                BackgroundColor = Color.FromHex("#F6F6F6"),
                Content = loadingIndicatorHolder
            };
            loadingOverlay.SetBinding(IsVisibleProperty, "IsLoading");
            Grid.SetRowSpan(loadingOverlay, 3);
            grid.Children.Add(loadingOverlay);

            Content = grid;
        }

        /// <summary>
        /// Builds one active-offer card on a grid with two rows (50 and 35 high) and two columns
        /// (100 wide and star). Column 0 holds the logo in row 0 and the rating in row 1. Column 1
        /// holds the name and pickup time, then the price, plus two overlays that span both rows
        /// and align to the end: the electric-vehicle tag at the top and the details icon with its
        /// discount badge at the vertical center.
        /// </summary>
        private ViewCell CreateActiveOfferCell()
        {
            // Has no Grid.SetRow or SetColumn call, so it lands in row 0, column 0, the 100-wide
            // logo cell.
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
            // The rating text goes through the converter registered in the local dictionary, and
            // the star control below binds to the same Offer.CompanyDetails.Rating value.
            ratingLabel.SetBinding(Label.TextProperty, new Binding("Offer.CompanyDetails.Rating",
                converter: FindResource<IValueConverter>("CompanyRatingLabelConverter")));

            var ratingControl = new RatingControl
            {
                HorizontalOptions = LayoutOptions.Center
            };
            // Shown for display only, with fixed 14 by 14 stars, so the user cannot change the
            // rating from the list.
            ratingControl.SetValue(RatingControl.IsEditableProperty, false);
            ratingControl.SetValue(RatingControl.StarHeightProperty, 14d);
            ratingControl.SetValue(RatingControl.StarWidthProperty, 14d);
            ratingControl.SetBinding(RatingControl.RatingProperty, "Offer.CompanyDetails.Rating");

            var ratingLayout = new StackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.End
            };
            // Visibility comes from the section view model through the list's BindingContext, not
            // from the offer item, so one flag shows or hides the label and stars of every card
            // together.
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
            // Both the clock icon and the pickup-time label bind to the same TravelLater flag, so
            // they appear or disappear as a pair.
            clockImage.SetBinding(IsVisibleProperty, new Binding("BindingContext.OrderViewModelParameters.TravelLater", source: OffersList));
            // TintTransformation takes a hex string rather than a Color, which is why
            // string-valued resources such as AppAccentBlackColorString are used for tints here.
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
            // The text binding above reads the offer item, while this visibility binding reads the
            // section view model through OffersList.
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
            // Binds FormattedText, so Offer.TotalPriceLabel is expected to be a FormattedString
            // that carries its own spans and styling.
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

            // The text is resolved once, when the cell is built, by calling LocalizeExtension
            // directly with no service provider; it is a plain string and not a binding.
            var electricCarLabel = new Label
            {
                Text = (string)new LocalizeExtension { Key = "ElectricCar" }.ProvideValue(null),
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
            // The path is relative to the list item itself, not to its Offer, unlike most bindings
            // in this cell.
            electricVehicleGrid.SetBinding(IsVisibleProperty, "IsElectricVehicle");
            electricVehicleGrid.Children.Add(batteryImage);
            electricVehicleGrid.Children.Add(electricCarLabel);
            Grid.SetColumn(electricVehicleGrid, 1);
            Grid.SetRow(electricVehicleGrid, 0);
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

            // Rotated 10 degrees and shifted 22 left and 8 up from the top-start of the details
            // grid, so it sits as a tilted tag over the corner of the details icon. It is shown
            // only when Offer.HasDiscount is true.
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
            // The inner grid and the outer card below both get a recognizer for the same command,
            // so a tap on the content or on the card's padding opens the same offer details.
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
            offerView.GestureRecognizers.Add(CreateOfferTapGesture());

            // The list has HasUnevenRows set, so each cell's height follows this card's content
            // plus its 10-unit margins.
            return new ViewCell { View = offerView };
        }

        /// <summary>
        /// The command path is resolved on the list's BindingContext. The "." parameter passes the
        /// item bound to the cell, so OfferDetailsCommand receives the tapped offer entry.
        /// </summary>
        private TapGestureRecognizer CreateOfferTapGesture()
        {
            var tapGesture = new TapGestureRecognizer();
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OfferDetailsCommand", source: OffersList));
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            return tapGesture;
        }

        private static ImageSource SvgResource(string resource)
        {
            return (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString(resource);
        }

        /// <summary>
        /// Searches the section's dictionary first and the application's second. For example,
        /// "CompanyRatingLabelConverter" is found locally, while "AppAccentBlackColor" is not local
        /// and is read from Application.Current.Resources. A key missing from both fails in the
        /// application dictionary's indexer, and a value of another type fails the cast.
        /// </summary>
        private T FindResource<T>(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (T)value;

            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// Disabled offers get no tap recognizer, so they cannot open details. The company name
        /// sits on the first row and OfferMessages on the second, and each spans both columns, so
        /// the 100-wide first column does not narrow the text.
        /// </summary>
        private DataTemplate CreateDisabledOfferTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

                var companyNameLabel = new Label
                {
                    FontFamily = (string)FindResource("BoldFontName"),
                    TextColor = (Color)FindResource("AppAccentBlackColor")
                };
                companyNameLabel.SetBinding(Label.TextProperty, "Offer.CompanyDetails.Name");
                Grid.SetColumnSpan(companyNameLabel, 2);
                grid.Children.Add(companyNameLabel);

                var messagesLabel = new Label
                {
                    Margin = new Thickness(0, 10, 10, 10),
                    TextColor = (Color)FindResource("AppAccentBlackColor")
                };
                messagesLabel.SetBinding(Label.TextProperty, "OfferMessages");
                Grid.SetRow(messagesLabel, 1);
                Grid.SetColumnSpan(messagesLabel, 2);
                grid.Children.Add(messagesLabel);

                var content = new ContentView
                {
                    BackgroundColor = Color.White,
                    ClassId = "Offers",
                    Margin = new Thickness(15, 10),
                    Padding = new Thickness(10, 10, 10, 10),
                    Content = grid
                };

                return new ViewCell { View = content };
            });
        }

        /// <summary>
        /// Non-generic form of the same two-level lookup; callers cast the result themselves.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }

        /// <summary>
        /// Builds a NorviRia card with a 25-high row for the name and price and a 72-high row for
        /// the route. Its columns are auto width for departure, star for the route graphic, auto
        /// width for arrival and 40 for details. It returns object, which the DataTemplate factory
        /// accepts, but the value is always a ViewCell.
        /// </summary>
        private object CreateNorviRiaOfferCell()
        {
            var offerGrid = new Grid();
            offerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25) });
            offerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });
            offerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            offerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            offerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            offerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            // The card built at the end of this method gets a second recognizer for the same
            // command, so a tap anywhere on the card opens details.
            offerGrid.GestureRecognizers.Add(CreateOfferDetailsTap());

            var companyLabel = new Label
            {
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                FontFamily = (string)FindResource("BoldFontName"),
                Margin = new Thickness(10, 0)
            };
            companyLabel.SetBinding(Label.TextProperty, "Offer.CompanyDetails.Name");
            Grid.SetColumnSpan(companyLabel, 2);
            offerGrid.Children.Add(companyLabel);

            var priceLabel = new Label
            {
                TextColor = (Color)FindResource("AppAccentBlackColor"),
                HorizontalOptions = LayoutOptions.End
            };
            priceLabel.SetBinding(Label.FormattedTextProperty, "Offer.TotalPriceLabel");
            // The price spans columns 0 to 2 and aligns to the end, which puts it at the right
            // edge above the arrival block, while the company name spans only columns 0 and 1.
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
            // The "Departure" caption is fixed when the cell is built, because
            // CreateLocalizedBinding binds to the already localized string.
            departureLabel.SetBinding(Label.TextProperty, CreateLocalizedBinding("Departure"));
            departureStack.Children.Add(departureLabel);
            offerGrid.Children.Add(departureStack);

            // A 2-high grey line centered vertically in column 1, with 20 units of margin on each
            // side. Every route image from CreateRouteImage is also placed in row 1, column 1, on
            // top of it.
            var routeLine = new BoxView
            {
                HeightRequest = 2,
                BackgroundColor = Color.FromHex("#B2B2B2"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(20, 0)
            };
            Grid.SetRow(routeLine, 1);
            Grid.SetColumn(routeLine, 1);
            offerGrid.Children.Add(routeLine);

            // The start and end markers sit at the two ends of the line. The 48-unit ring and the
            // 32-unit shuttle added next are centered, and because later children are drawn over
            // earlier ones, the shuttle appears inside the ring above the line.
            var startPoint = CreateRouteImage("resource://selvino.Assets.maki.circle-stroked-15.svg", 15, "#B2B2B2", LayoutOptions.Start);
            startPoint.Margin = new Thickness(5, 0);
            offerGrid.Children.Add(startPoint);

            var endPoint = CreateRouteImage("resource://selvino.Assets.maki.circle-15.svg", 15, "#B2B2B2", LayoutOptions.End);
            endPoint.Margin = new Thickness(5, 0);
            offerGrid.Children.Add(endPoint);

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
            Grid.SetColumn(detailsGrid, 3);
            Grid.SetRow(detailsGrid, 0);
            Grid.SetRowSpan(detailsGrid, 2);
            detailsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            // The two detail columns, 10 and 30 wide, add up to the 40-wide column 3 that holds
            // this grid.
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            detailsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

            // The source is the PNG image registered as "VerticalDottedLine" in
            // InitializeComponent; it is displayed through SvgCachedImage so the tint below can
            // recolor it.
            var dottedLine = new SvgCachedImage
            {
                Source = (ImageSource)FindResource("VerticalDottedLine"),
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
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
            offerCard.GestureRecognizers.Add(CreateOfferDetailsTap());

            return new ViewCell { View = offerCard };
        }

        /// <summary>
        /// Builds the same recognizer as CreateOfferTapGesture: the command comes from the list's
        /// BindingContext and the parameter is the cell's item.
        /// </summary>
        private TapGestureRecognizer CreateOfferDetailsTap()
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OfferDetailsCommand", source: OffersList));
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            return tap;
        }

        /// <summary>
        /// Always places the image in row 1, column 1, so it suits only the route graphic of the
        /// NorviRia card. Size sets both height and width, and the tint paints the image in the
        /// single given color.
        /// </summary>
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
            // Performs the same FFImageLoading conversion as SvgResource, but is static so that
            // CreateRouteImage can use it.
            return (ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString(source);
        }

        /// <summary>
        /// The binding has path "." and its source is the localized string itself, so the label
        /// shows that string regardless of the cell's BindingContext. The text is fixed when the
        /// cell is built.
        /// </summary>
        private static BindingBase CreateLocalizedBinding(string key)
        {
            var text = new LocalizeExtension { Key = key }.ProvideValue(null);
            return new Binding(".", source: text);
        }

        /// <summary>
        /// Builds a header row that shows a title and a description, each with its own visibility
        /// flag from the item. The title color is a dynamic resource and follows later changes to
        /// AppAccentBlackColor, while the description color is looked up only once, when the cell
        /// is built.
        /// </summary>
        private ViewCell CreateHeaderOfferCell()
        {
            var titleLabel = new Label
            {
                Margin = new Thickness(15, 10, 15, 0),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            titleLabel.SetBinding(Label.TextProperty, "Title");
            titleLabel.SetBinding(VisualElement.IsVisibleProperty, "IsTitleVisible");
            titleLabel.SetDynamicResource(Label.TextColorProperty, "AppAccentBlackColor");

            var descriptionLabel = new Label
            {
                Margin = new Thickness(15, 0, 15, 5),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = FindColorResource("LightTextColor")
            };
            descriptionLabel.SetBinding(Label.TextProperty, "Description");
            descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, "IsDescriptionVisible");

            var layout = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 10, 0, 0)
            };
            layout.Children.Add(titleLabel);
            layout.Children.Add(descriptionLabel);

            return new ViewCell { View = layout };
        }

        /// <summary>
        /// Same order as FindResource: local dictionary, then application dictionary, then a cast
        /// to Color.
        /// </summary>
        private Color FindColorResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (Color)value;

            return (Color)Application.Current.Resources[key];
        }

        /// <summary>
        /// Builds a 50 by 50 category item with two overlapping circles, whose visibility is
        /// toggled by the item's IsSelected, and a 40 by 40 white-tinted badge on top loaded from
        /// BadgeUrl. Only the badge is tappable. Its CategorySelectedCommand is resolved on the
        /// category item itself, not on the section view model, and the item is passed as the
        /// parameter.
        /// </summary>
        private DataTemplate CreateCategoryItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid { Margin = new Thickness(10, 0) };
                grid.RowDefinitions.Add(new RowDefinition { Height = 50 });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 50 });

                var selectedCircle = new SvgCachedImage { Source = CreateCircleSource() };
                // With IsSelected true this accent-tinted circle is visible, and with IsSelected
                // false it is hidden; the grey circle below uses the opposite pair, so exactly one
                // circle shows.
                selectedCircle.Triggers.Add(CreateSelectionTrigger(true, true));
                selectedCircle.Triggers.Add(CreateSelectionTrigger(false, false));
                selectedCircle.Transformations.Add(new TintTransformation
                {
                    HexColor = FindResourceString("AppAccentColorString"),
                    EnableSolidColor = true
                });
                grid.Children.Add(selectedCircle);

                var unselectedCircle = new SvgCachedImage { Source = CreateCircleSource() };
                unselectedCircle.Triggers.Add(CreateSelectionTrigger(true, false));
                unselectedCircle.Triggers.Add(CreateSelectionTrigger(false, true));
                unselectedCircle.Transformations.Add(new TintTransformation
                {
                    HexColor = "#CCCCCC",
                    EnableSolidColor = true
                });
                grid.Children.Add(unselectedCircle);

                var badge = new SvgCachedImage
                {
                    HeightRequest = 40,
                    WidthRequest = 40,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                // SvgCachedImage derives from CachedImage, so binding CachedImage.SourceProperty
                // sets this image's source from BadgeUrl.
                badge.SetBinding(CachedImage.SourceProperty, "BadgeUrl");
                badge.Transformations.Add(new TintTransformation
                {
                    HexColor = "#ffffff",
                    EnableSolidColor = true
                });

                var tapGesture = new TapGestureRecognizer();
                tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, "CategorySelectedCommand");
                tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
                badge.GestureRecognizers.Add(tapGesture);
                grid.Children.Add(badge);

                return grid;
            });
        }

        private static Xamarin.Forms.ImageSource CreateCircleSource()
        {
            return (Xamarin.Forms.ImageSource)new FFImageLoading.Forms.ImageSourceConverter().ConvertFromInvariantString(CircleImageResource);
        }

        /// <summary>
        /// The trigger compares the element's bound IsSelected with isSelected and, on a match,
        /// sets IsVisible to isVisible; when the values no longer match, the setter is undone. For
        /// example, CreateSelectionTrigger(true, false) hides the grey circle while its item is
        /// selected.
        /// </summary>
        private static DataTrigger CreateSelectionTrigger(bool isSelected, bool isVisible)
        {
            var trigger = new DataTrigger(typeof(SvgCachedImage))
            {
                Binding = new Binding("IsSelected"),
                Value = isSelected
            };
            trigger.Setters.Add(new Setter { Property = VisualElement.IsVisibleProperty, Value = isVisible });
            return trigger;
        }

        /// <summary>
        /// Unlike FindResource, this lookup does not throw. It returns null when the key is in
        /// neither dictionary, when there is no current application, or when the stored value is
        /// not a string.
        /// </summary>
        private string FindResourceString(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value as string;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as string;
            return null;
        }
    }
}
