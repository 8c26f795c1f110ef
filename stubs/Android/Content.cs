// Stand-in for Mono.Android's Android.Content (context, intents, package manager) and Android.Content.Res (resources read from the head's own resource files).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content.PM;
using Android.Runtime;
using Android.StandIn;
using Android.Util;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public Res.Resources Resources => Res.Resources.For(Android.App.Application.Context?.GetType().Assembly ?? GetType().Assembly);

        public string PackageName => Phone.PackageName;

        public PackageManager PackageManager { get; } = new PackageManager();

        public Java.Lang.Object GetSystemService(string name)
        {
            // Only "layout_inflater" gives a service here; every other name returns null in this
            // stub, unlike Android, which also supplies services such as the connectivity or
            // location manager.
            return name == "layout_inflater" ? new Android.Views.LayoutInflater(this) : null;
        }

        // Nothing is opened here: the phone keeps the intent for the host to see.
        public void StartActivity(Intent intent)
        {
            Phone.OnActivityStarted(intent);
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionDial = "android.intent.action.DIAL";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri) : this(action)
        {
            Data = uri;
        }

        public string Action { get; }

        public Android.Net.Uri Data { get; set; }

        public string Package { get; private set; }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent SetPackage(string packageName)
        {
            Package = packageName;
            return this;
        }

        public override string ToString()
        {
            return Action + " " + Data + (Package != null ? " (" + Package + ")" : "");
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }

    public enum LaunchMode
    {
        SingleInstance = 3
    }

    public enum Permission
    {
        Granted = 0
    }

    [Flags]
    public enum PackageInfoFlags
    {
        Activities = 1
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName;
        public string VersionName;
    }

    public class PackageManager : Java.Lang.Object
    {
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            if (packageName == Phone.PackageName)
            {
                return new PackageInfo { PackageName = packageName, VersionName = Phone.VersionName };
            }
            lock (Phone.InstalledPackages)
            {
                return Phone.InstalledPackages.TryGetValue(packageName, out var version)
                    ? new PackageInfo { PackageName = packageName, VersionName = version }
                    : throw new NameNotFoundException(packageName);
            }
        }

        public class NameNotFoundException : Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }
}

namespace Android.Content.Res
{
    public class Configuration : Java.Lang.Object
    {
        public int ScreenWidthDp { get; set; }
    }

    // Ids are turned into names through the app's Resource class (named by its ResourceDesigner attribute); the values come from the files under Phone.ResourceDirectory,
    // those of the installed package's flavour (Flavors/<package name> beside it) taking precedence, as the flavour's build would have merged them.
    public class Resources : Java.Lang.Object
    {
        private static readonly Dictionary<(Assembly, string), Resources> Cache = new Dictionary<(Assembly, string), Resources>();

        // Framework dimensions in dp, as a phone without a notch has them.
        private static readonly Dictionary<string, (int Id, int Dp)> FrameworkDimens = new Dictionary<string, (int, int)>
        {
            { "status_bar_height", (0x01050000, 24) },
            { "navigation_bar_height", (0x01050001, 48) }
        };

        private readonly Dictionary<int, (string Type, string Name)> names = new Dictionary<int, (string, string)>();
        private readonly Dictionary<(string Type, string Name), int> ids = new Dictionary<(string, string), int>();
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        private Resources(Assembly assembly)
        {
            var designer = assembly.GetCustomAttribute<ResourceDesignerAttribute>();
            var resource = designer != null ? assembly.GetType(designer.FullName) : null;
            foreach (var nested in resource?.GetNestedTypes() ?? Type.EmptyTypes)
            {
                string type = nested.Name == "Dimension" ? "dimen" : nested.Name == "Attribute" ? "attr" : nested.Name.ToLowerInvariant();
                foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                {
                    int id = (int)field.GetValue(null);
                    names[id] = (type, field.Name);
                    ids[(type, field.Name)] = id;
                }
            }
            foreach (var values in new[] { Path.Combine(Phone.ResourceDirectory, "values"), Path.Combine(Phone.ResourceDirectory, "..", "Flavors", Phone.PackageName, "values") })
            {
                foreach (var file in Directory.Exists(values) ? Directory.GetFiles(values, "*.xml") : Array.Empty<string>())
                {
                    foreach (var element in XDocument.Load(file).Root.Elements("string"))
                    {
                        // Only string elements are read, so colours, dimensions, arrays and other
                        // value resources in these files are not loaded, unlike Android.
                        strings[(string)element.Attribute("name")] = element.Value;
                    }
                }
            }
        }

        internal static Resources For(Assembly assembly)
        {
            lock (Cache)
            {
                if (!Cache.TryGetValue((assembly, Phone.PackageName), out var resources))
                {
                    Cache[(assembly, Phone.PackageName)] = resources = new Resources(assembly);
                }
                return resources;
            }
        }

        public DisplayMetrics DisplayMetrics => new DisplayMetrics { HeightPixels = Phone.HeightPixels, WidthPixels = Phone.WidthPixels, Density = Phone.Density };

        public string GetString(int id)
        {
            // A missing string throws InvalidOperationException in this stub, where Android throws
            // Resources.NotFoundException.
            return names.TryGetValue(id, out var name) && name.Type == "string" && strings.TryGetValue(name.Name, out var value)
                ? value
                : throw new InvalidOperationException($"String resource ID #0x{id:x} not found");
        }

        public int GetIdentifier(string name, string defType, string defPackage)
        {
            // Any package other than "android" is looked up among the app's own ids in this stub,
            // whereas Android searches the package named.
            if (defPackage == "android")
            {
                return defType == "dimen" && FrameworkDimens.TryGetValue(name, out var dimen) ? dimen.Id : 0;
            }
            return ids.TryGetValue((defType, name), out var id) ? id : 0;
        }

        public int GetDimensionPixelSize(int id)
        {
            // Only the two framework dimensions resolve, and an app dimension id throws here,
            // unlike Android. With a density of 2.625, status_bar_height gives 24 × 2.625 = 63
            // pixels.
            var dimen = FrameworkDimens.Values.FirstOrDefault(d => d.Id == id);
            return dimen.Id == id ? (int)Math.Round(dimen.Dp * Phone.Density) : throw new InvalidOperationException($"Dimension resource ID #0x{id:x} not found");
        }

        internal string GetName(int id, string type)
        {
            return names.TryGetValue(id, out var name) && name.Type == type ? name.Name : throw new InvalidOperationException($"Resource ID #0x{id:x} is not a {type}");
        }

        internal int GetId(string type, string name)
        {
            return ids.TryGetValue((type, name), out var id) ? id : 0;
        }
    }
}
