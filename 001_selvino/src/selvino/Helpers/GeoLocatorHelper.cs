using System;
using System.Threading.Tasks;
using System.Timers;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using selvino.Services;

namespace selvino.Helpers
{
    /// <summary>
    /// Listens to the device position and reports it to the dispatcher while a driver works.
    /// </summary>
    public static class GeoLocatorHelper
    {
        private static readonly TimeSpan ReportPositionInterval = TimeSpan.FromSeconds(10);
        private static Timer reportPositionTimer;
        private static DateTime lastReportedPositionAt;

        /// <summary>
        /// The local time of the last report, for the status dialog.
        /// </summary>
        public static string LastReportedPositionAtLabel { get; set; }

        /// <summary>
        /// A report within two intervals is recent, so one missed report is allowed.
        /// </summary>
        public static bool HasReportedPositionRecently => DateTime.UtcNow - lastReportedPositionAt < ReportPositionInterval + ReportPositionInterval;

        /// <summary>
        /// Positions are reported only while the position is listened to.
        /// </summary>
        public static bool IsPositionReportingRunning => reportPositionTimer != null && CrossGeolocator.Current.IsListening;

        public static Task<Position> GetLastKnownLocationAsync()
        {
            return CrossGeolocator.Current.GetLastKnownLocationAsync();
        }

        public static async Task<bool> StartLocationListeningAsync()
        {
            if (CrossGeolocator.Current.IsListening)
            {
                return true;
            }

            return await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(5), 10, true);
        }

        public static async Task StopLocationListeningAsync()
        {
            if (CrossGeolocator.Current.IsListening)
            {
                await CrossGeolocator.Current.StopListeningAsync();
            }
        }

        /// <summary>
        /// Reports the position now and then every interval, until StopReportingPosition.
        /// </summary>
        public static void StartReportPositionCheckinService()
        {
            if (reportPositionTimer != null)
            {
                return;
            }

            reportPositionTimer = new Timer(ReportPositionInterval.TotalMilliseconds);
            reportPositionTimer.Elapsed += async (sender, e) => await ReportPositionAsync();
            reportPositionTimer.Start();
            _ = ReportPositionAsync();
        }

        public static void StopReportingPosition()
        {
            reportPositionTimer?.Dispose();
            reportPositionTimer = null;
        }

        private static async Task ReportPositionAsync()
        {
            if (!CrossGeolocator.Current.IsListening)
            {
                return;
            }

            var position = await GetLastKnownLocationAsync();
            if (position != null && await NorviRiaDispatchService.ReportPositionAsync(DateTime.UtcNow, position.Latitude, position.Longitude, position.Heading))
            {
                lastReportedPositionAt = DateTime.UtcNow;
                LastReportedPositionAtLabel = DateTime.Now.ToString("HH':'mm':'ss");
            }
        }
    }
}
