/*
 * Content view whose constructor only builds the elements declared in its XAML markup.
 */
using selvino.Resources;
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MenuSection : ContentView
	{
		public MenuSection()
		{
			// Creates the markup's elements; the XamlCompilation attribute has that markup
			// compiled at build time.
			InitializeComponent();
		}
	}
}
