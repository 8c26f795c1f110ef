// Stand-in for Xam.Plugin.Geolocator: the device's position comes from SELVINO_POSITION="lat,lng" (default Oslo 59.9139,10.7522) and is reported while listening.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double Accuracy { get; set; }

        public double Heading { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position)
        {
            Position = position;
        }

        public Position Position { get; }
    }

    public interface IGeolocator
    {
        event EventHandler<PositionEventArgs> PositionChanged;

        bool IsListening { get; }

        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false);

        Task<bool> StopListeningAsync();

        Task<Position> GetPositionAsync(TimeSpan? timeout = null);

        Task<Position> GetLastKnownLocationAsync();
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new GeolocatorImplementation();
    }

    /// <summary>
    /// Fixes are delivered on the synchronization context of the thread that started listening
    /// (as Android delivers them on that thread's looper), at most once a second.
    /// </summary>
    internal class GeolocatorImplementation : IGeolocator
    {
        private Timer timer;
        private SynchronizationContext context;

        public event EventHandler<PositionEventArgs> PositionChanged;

        public bool IsListening => timer != null;

        /// <summary>
        /// A second call restarts the timer here, unlike the plugin, which throws
        /// InvalidOperationException while already listening; minimumDistance and includeHeading
        /// are ignored, so fixes arrive each period even without movement and Heading stays 0.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false)
        {
            timer?.Dispose();
            context = SynchronizationContext.Current;
            var period = minimumTime < TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : minimumTime;
            timer = new Timer(_ => ReportPosition(), null, TimeSpan.Zero, period);
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            timer?.Dispose();
            timer = null;
            return Task.FromResult(true);
        }

        public Task<Position> GetPositionAsync(TimeSpan? timeout = null) => Task.FromResult(ReadPosition());

        /// <summary>
        /// Never null here, unlike the plugin, which gives null when the device has no cached
        /// location.
        /// </summary>
        public Task<Position> GetLastKnownLocationAsync() => Task.FromResult(ReadPosition());

        private void ReportPosition()
        {
            var args = new PositionEventArgs(ReadPosition());
            if (context == null)
            {
                PositionChanged?.Invoke(this, args);
            }
            else
            {
                context.Post(_ => PositionChanged?.Invoke(this, args), null);
            }
        }

        private static Position ReadPosition()
        {
            var setting = Environment.GetEnvironmentVariable("SELVINO_POSITION");
            var parts = string.IsNullOrWhiteSpace(setting) ? new[] { "59.9139", "10.7522" } : setting.Split(',');
            return new Position
            {
                Latitude = double.Parse(parts[0], CultureInfo.InvariantCulture),
                Longitude = double.Parse(parts[1], CultureInfo.InvariantCulture),
                Accuracy = 10
            };
        }
    }
}
