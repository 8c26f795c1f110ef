// Stand-in for FFImageLoading.Forms' ImageSourceConverter: turns a source string (resource://, http(s)://, file name) into an ImageSource.
using System;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class ImageSourceConverter : TypeConverter
    {
        public override object ConvertFromInvariantString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            if (value.StartsWith("resource://", StringComparison.OrdinalIgnoreCase))
            {
                return new EmbeddedResourceImageSource(new Uri(value));
            }
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme != "file"
                ? ImageSource.FromUri(uri)
                : ImageSource.FromFile(value);
        }
    }

    /// <summary>An image embedded in an assembly, named by its resource:// address.</summary>
    internal class EmbeddedResourceImageSource : ImageSource
    {
        public EmbeddedResourceImageSource(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }
}
