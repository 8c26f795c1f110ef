// Stand-in for Xamarin.Forms.Platform.Android's Forms.Init and ExportRendererAttribute: installs a headless Xamarin.Forms platform that runs on the phone's UI loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.StandIn;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        /// <summary>
        /// The activity and bundle are ignored in this stub, while Xamarin.Forms on Android keeps
        /// the activity as the context its renderers use.
        /// </summary>
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Phone.Loop.Attach();
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            DependencyService.Register<IDeserializer, Deserializer>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        private sealed class AndroidDeviceInfo : DeviceInfo
        {
            public AndroidDeviceInfo()
            {
                CurrentOrientation = DeviceOrientation.Portrait;
            }

            public override Size PixelScreenSize => new Size(Phone.WidthPixels, Phone.HeightPixels);

            public override Size ScaledScreenSize => new Size(Phone.WidthPixels / Phone.Density, Phone.HeightPixels / Phone.Density);

            public override double ScalingFactor => Phone.Density;
        }

        private sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                // An empty dictionary, so the Device.Styles keys stay unset here. Xamarin.Forms on
                // Android fills them with text styles taken from the theme.
                return new ResourceDictionary();
            }
        }

        // Application.Properties live as long as the process.
        private sealed class Deserializer : IDeserializer
        {
            private static IDictionary<string, object> stored = new Dictionary<string, object>();

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(stored));
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                stored = new Dictionary<string, object>(properties);
                return Task.CompletedTask;
            }
        }

        // Animations are off (nothing is drawn), so they end at once.
        private sealed class NoAnimationTicker : Ticker
        {
            public override bool SystemEnabled => false;

            protected override void EnableTimer()
            {
            }

            protected override void DisableTimer()
            {
            }
        }

        // The app's private files (the image cache), in a folder of the temporary directory.
        private sealed class AppStorage : IIsolatedStorageFile
        {
            private static readonly string Root = Path.Combine(Path.GetTempPath(), "selvino-phone", Phone.PackageName ?? "app");

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Path.Combine(Root, path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path)
            {
                return Task.FromResult(Directory.Exists(Path.Combine(Root, path)));
            }

            public Task<bool> GetFileExistsAsync(string path)
            {
                return Task.FromResult(File.Exists(Path.Combine(Root, path)));
            }

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
            {
                return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(Root, path))));
            }

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
            {
                return OpenFileAsync(path, mode, access, FileShare.Read);
            }

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, path)));
                return Task.FromResult<Stream>(new FileStream(Path.Combine(Root, path), mode, access, share));
            }
        }

        private sealed class AndroidPlatformServices : IPlatformServices
        {
            private static readonly HttpClient Http = new HttpClient();

            public bool IsInvokeRequired => !Phone.Loop.IsMainThread;

            /// <summary>
            /// Always light in this stub, unlike Xamarin.Forms on Android, which reports dark when
            /// the phone's night mode is on.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action)
            {
                Phone.Loop.Post(_ => action(), null);
            }

            public Ticker CreateTicker()
            {
                return new NoAnimationTicker();
            }

            public Assembly[] GetAssemblies()
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }

            public string GetHash(string input)
            {
                return GetMD5Hash(input);
            }

            public string GetMD5Hash(string input)
            {
                return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            }

            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro: return 10;
                    case NamedSize.Small: return 14;
                    case NamedSize.Medium: return 17;
                    case NamedSize.Large: return 22;
                    case NamedSize.Body: return 16;
                    case NamedSize.Caption: return 12;
                    case NamedSize.Header: return 96;
                    case NamedSize.Title: return 24;
                    case NamedSize.Subtitle: return 16;
                    default: return 14;
                }
            }

            public Color GetNamedColor(string name)
            {
                return Color.Default;
            }

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                return Http.GetStreamAsync(uri, cancellationToken);
            }

            public IIsolatedStorageFile GetUserStoreForApplication()
            {
                return new AppStorage();
            }

            public void OpenUriAction(Uri uri)
            {
                global::Android.App.Application.Context?.StartActivity(new global::Android.Content.Intent(global::Android.Content.Intent.ActionView, global::Android.Net.Uri.Parse(uri.ToString())));
            }

            // Timers tick on the UI loop, as Android's Handler does.
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Phone.Loop.Post(__ =>
                {
                    if (callback())
                    {
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        timer.Dispose();
                    }
                }, null), null, interval, Timeout.InfiniteTimeSpan);
            }

            public void QuitApplication()
            {
            }

            // Nothing is drawn, so text is measured from its length and font size.
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                string text;
                double fontSize;
                switch (view)
                {
                    case Label label:
                        text = label.FormattedText?.ToString() ?? label.Text;
                        fontSize = label.FontSize;
                        break;
                    case Button button:
                        text = button.Text;
                        fontSize = button.FontSize;
                        break;
                    case Entry entry:
                        text = string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text;
                        fontSize = entry.FontSize;
                        break;
                    default:
                        // Any view other than a label, button or entry measures 40 by 40 in this
                        // stub, capped by the constraints, instead of by its native control.
                        return new SizeRequest(new Size(Math.Min(40, widthConstraint), Math.Min(40, heightConstraint)));
                }
                // For example, five characters at font size 14 give 5 × 14 × 0.55 = 38.5 wide.
                // With a width constraint of 20, that spans ceil(38.5 / 20) = 2 lines, which is 2
                // × 14 × 1.3 = 36.4 high.
                double lineWidth = (text ?? "").Length * fontSize * 0.55;
                double width = Math.Min(lineWidth, widthConstraint);
                int lines = width > 0 ? Math.Max(1, (int)Math.Ceiling(lineWidth / width)) : 1;
                return new SizeRequest(new Size(width, lines * fontSize * 1.3));
            }
        }
    }
}
