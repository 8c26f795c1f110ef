using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SegmentedOffersSection : ContentView
	{
		public SegmentedOffersSection ()
		{
			
		}

		private DataTemplate CreateOfferTemplate ()
		{
			// The factory runs once per cell, so each item gets its own grid and labels. The
			// bindings resolve against that item's binding context.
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
		/// Looks in this view's own resources first, then falls back to the application's. The
		/// application indexer throws if the key exists in neither.
		/// </summary>
		private object FindResource (string key)
		{
			if (Resources != null && Resources.TryGetValue(key, out var value))
				return value;
			return Application.Current.Resources[key];
		}
	}
}
