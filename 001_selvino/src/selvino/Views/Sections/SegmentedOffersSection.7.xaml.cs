using FFImageLoading.Forms;
using FFImageLoading.Svg.Forms;
using FFImageLoading.Transformations;
using SharedForms.ViewModels.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SegmentedOffersSection : ContentView
	{
		/// <summary>
		/// Embedded SVG drawn twice per item, once per ring colour; the triggers decide which copy
		/// shows.
		/// </summary>
		private const string CircleImageResource = "resource://selvino.Assets.buttons.circle.svg";

		public SegmentedOffersSection()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Builds a 50x50 cell stacking the accent ring, the grey ring and a 40x40 badge centred on
		/// top; later children draw above earlier ones.
		/// </summary>
		private DataTemplate CreateCategoryItemTemplate()
		{
			return new DataTemplate(() =>
			{
				var grid = new Grid { Margin = new Thickness(10, 0) };
				grid.RowDefinitions.Add(new RowDefinition { Height = 50 });
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = 50 });

				var selectedCircle = new SvgCachedImage { Source = CreateCircleSource() };
				// Each ring carries triggers for both IsSelected values, so exactly one ring is
				// visible whether the item is selected or not.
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
				// BadgeUrl and IsSelected are read from the item's BindingContext.
				badge.SetBinding(CachedImage.SourceProperty, "BadgeUrl");
				badge.Transformations.Add(new TintTransformation
				{
					HexColor = "#ffffff",
					EnableSolidColor = true
				});

				var tapGesture = new TapGestureRecognizer();
				// Resolved against the item's BindingContext, so the item object must expose
				// CategorySelectedCommand; the parameter "." passes the item itself.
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
		/// Looks in this view's resources before the application's; returns null when the key is
		/// missing or the value is not a string.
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
