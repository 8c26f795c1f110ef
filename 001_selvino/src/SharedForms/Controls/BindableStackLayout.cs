/*
 * Rebuilds every child from scratch whenever the item list or the template is replaced, binding
 * each created view to its item.
 */
using System.Collections;
using Xamarin.Forms;

namespace SharedForms.Controls
{
    /// <summary>
    /// StackLayout that creates one child from ItemTemplate per item of ItemsSource.
    /// </summary>
    public class BindableStackLayout : StackLayout
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(BindableStackLayout), null, propertyChanged: OnItemsChanged);

        public static readonly BindableProperty ItemTemplateProperty =
            BindableProperty.Create(nameof(ItemTemplate), typeof(DataTemplate), typeof(BindableStackLayout), null, propertyChanged: OnItemsChanged);

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        private static void OnItemsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var layout = (BindableStackLayout)bindable;
            // Children are cleared before the null check, so setting either property to null
            // empties the layout.
            layout.Children.Clear();

            if (layout.ItemsSource == null || layout.ItemTemplate == null)
                return;

            // Only replacing the property triggers a rebuild; items later added to or removed from
            // the same collection, even an ObservableCollection, are not followed.
            foreach (var item in layout.ItemsSource)
            {
                // The template's root must be a View, or this cast throws.
                var view = (View)layout.ItemTemplate.CreateContent();
                view.BindingContext = item;
                layout.Children.Add(view);
            }
        }
    }
}
