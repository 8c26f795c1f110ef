// Stand-in for Mono.Android's Android.OS, Android.Runtime and Android.Util: the saved-state bundle, the device's build values, the binding attributes and the log.
using System;
using System.Diagnostics;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
    }

    // What an emulator reports.
    public static class Build
    {
        public static string Manufacturer => "Google";

        public static string Model => "Android SDK built for x86_64";

        public static string Product => "sdk_gphone_x86_64";

        public static string Hardware => "ranchu";

        public static class VERSION
        {
            public static string Release => "13";
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public enum JniHandleOwnership
    {
        DoNotTransfer = 0
    }

    // Names the app's generated Resource class; the stand-in's Resources read the ids from it.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        // Library resource ids need no renumbering here: there is only the app's Resource class.
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public int HeightPixels;
        public int WidthPixels;
        public float Density;
    }

    public static class Log
    {
        public static int Debug(string tag, string msg)
        {
            Trace.WriteLine(msg, "D/" + tag);
            return msg.Length;
        }
    }
}
