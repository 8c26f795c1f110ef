using Lottie.Forms;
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
        /// Assigned once in InitializeComponent and registered under the name "OffersList" in this
        /// view's name scope.
        /// </summary>
        private ListView OffersList;

        public SegmentedOffersSection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Overlay is added last so it draws above all three rows while IsLoading is true.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();
            Resources = resources;

            resources.Add("VerticalDottedLine", "VerticalDottedLine.png");
            resources.Add("CompanyRatingLabelConverter", new CompanyRatingLabelConverter());
            resources.Add("TextPadderConverter", new TextPadderConverter());
            resources.Add("ToUpperCaseConverter", new ToUpperCaseConverter());
            resources.Add("DiscountBackgroundColor", Color.FromHex("#FBCE09"));
            resources.Add("GreenColorString", "#1C8743");
            resources.Add("GreenColor", Color.FromHex("#1C8743"));

            var activeOfferTemplate = new DataTemplate();
            ((IDataTemplate)activeOfferTemplate).LoadTemplate = new ActiveOfferTemplateLoader
            {
                parentValues = new object[] { activeOfferTemplate, resources, this },
                root = this
            }.LoadDataTemplate;
            resources.Add("ActiveOfferTemplate", activeOfferTemplate);

            var disabledOfferTemplate = new DataTemplate();
            ((IDataTemplate)disabledOfferTemplate).LoadTemplate = new DisabledOfferTemplateLoader
            {
                parentValues = new object[] { disabledOfferTemplate, resources, this },
                root = this
            }.LoadDataTemplate;
            resources.Add("DisabledOfferTemplate", disabledOfferTemplate);

            var norviRiaOfferTemplate = new DataTemplate();
            ((IDataTemplate)norviRiaOfferTemplate).LoadTemplate = new NorviRiaOfferTemplateLoader
            {
                parentValues = new object[] { norviRiaOfferTemplate, resources, this },
                root = this
            }.LoadDataTemplate;
            resources.Add("NorviRiaOfferTemplate", norviRiaOfferTemplate);

            var headerOfferTemplate = new DataTemplate();
            ((IDataTemplate)headerOfferTemplate).LoadTemplate = new HeaderOfferTemplateLoader
            {
                parentValues = new object[] { headerOfferTemplate, resources, this },
                root = this
            }.LoadDataTemplate;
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
            grid.SetBinding(Layout.PaddingProperty, "BottomSectionPadding");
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

            var categoryTemplate = new DataTemplate();
            ((IDataTemplate)categoryTemplate).LoadTemplate = new ProductCategoryTemplateLoader
            {
                parentValues = new object[] { categoryTemplate, categoriesLayout, categoriesScroll, grid, this },
                root = this
            }.LoadDataTemplate;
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
    }
}
