// Stand-in for Microsoft.AppCenter (with Analytics and Crashes): starting and tracked errors are recorded in memory; nothing is sent.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        internal static string AppSecret { get; private set; }

        internal static Type[] Services { get; private set; }

        public static void Start(string appSecret, params Type[] services)
        {
            AppSecret = appSecret;
            Services = services;
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    /// <summary>
    /// Analytics has no members in this stub, unlike App Center's Analytics, which offers
    /// TrackEvent and SetEnabledAsync.
    /// </summary>
    public static class Analytics
    {
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        internal static readonly List<(Exception Exception, IDictionary<string, string> Properties)> TrackedErrors =
            new List<(Exception Exception, IDictionary<string, string> Properties)>();

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            lock (TrackedErrors)
            {
                TrackedErrors.Add((exception, properties));
            }
        }
    }
}
