using selvino.Models;

using SharedForms.Views.Custom;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SegmentedOffersSection : ContentView
    {
        /// <summary>
        /// Builds only the XAML-defined content; CreateOfferCell is not called from here, so any
        /// list using it must be given the method as its cell factory.
        /// </summary>
        public SegmentedOffersSection()
        {
            InitializeComponent();
		}

        private ViewCell CreateOfferCell()
        {
            var titleLabel = new Label
            {
                Margin = new Thickness(15, 10, 15, 0),
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label))
            };
            titleLabel.SetBinding(Label.TextProperty, "Title");
            titleLabel.SetBinding(VisualElement.IsVisibleProperty, "IsTitleVisible");
            // A dynamic resource, so the title colour follows later changes to the resource,
            // unlike the description colour, which is read once when the cell is built.
            titleLabel.SetDynamicResource(Label.TextColorProperty, "AppAccentBlackColor");

            var descriptionLabel = new Label
            {
                Margin = new Thickness(15, 0, 15, 5),
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = FindColorResource("LightTextColor")
            };
            descriptionLabel.SetBinding(Label.TextProperty, "Description");
            descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, "IsDescriptionVisible");

            // Bottom-aligned with a top gap, so a cell whose title is hidden keeps its description
            // at the bottom.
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
        /// Looks in this view's resources first, then the app's; a key in neither makes the indexer
        /// throw, and a non-Color value makes the cast throw.
        /// </summary>
        private Color FindColorResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (Color)value;

            return (Color)Application.Current.Resources[key];
        }
	}

}
