using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace selvino.Tests
{
    /// <summary>
    /// Runs the booking API stand-in (stubs/BookingApi) over https on localhost at a free port (with the
    /// SDK's development certificate), as a run of the app would, and reads what it prints (the SMS codes it "sends").
    /// </summary>
    public sealed class BookingApiServer : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();

        // The development certificate is made and trusted first, as stubs/start does. Status 4: OpenSSL's
        // trust could not be set up; the .NET trust that the app uses is in place all the same.
        static BookingApiServer()
        {
            using var trust = Process.Start(new ProcessStartInfo("dotnet", "dev-certs https --trust") { RedirectStandardOutput = true, RedirectStandardError = true });
            var errors = trust.StandardError.ReadToEndAsync();
            trust.StandardOutput.ReadToEnd();
            trust.WaitForExit();
            if (trust.ExitCode != 0 && trust.ExitCode != 4)
                throw new InvalidOperationException("dotnet dev-certs https --trust: " + errors.Result);
        }

        public BookingApiServer() : this(Array.Empty<string>())
        {
        }

        /// <summary>
        /// Settings are the server's own, e.g. "--AccessTokenSeconds", "1".
        /// </summary>
        internal BookingApiServer(params string[] settings)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseAddress = $"https://localhost:{port}/";

            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BookingApi.dll"));
            start.ArgumentList.Add("--urls");
            start.ArgumentList.Add(BaseAddress.TrimEnd('/'));
            foreach (var setting in settings)
                start.ArgumentList.Add(setting);
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                    return;
                lock (output)
                {
                    output.Add(e.Data);
                    Monitor.PulseAll(output);
                }
            };
            process.BeginOutputReadLine();
            WaitForLine(line => line.Contains("listening on"));
        }

        /// <summary>
        /// The server's root, where the Mapbox paths are; the booking API is under api/.
        /// </summary>
        public string BaseAddress { get; }

        public string ApiAddress => BaseAddress + "api/";

        /// <summary>
        /// The last code the SMS gateway stand-in printed for this phone number.
        /// </summary>
        public string SmsCodeFor(string phoneNumber)
        {
            var line = WaitForLine(l => l.StartsWith("SMS to " + phoneNumber + ":"), last: true);
            return Regex.Match(line, @"(\d+)\s*$").Groups[1].Value;
        }

        private string WaitForLine(Func<string, bool> match, bool last = false)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            lock (output)
            {
                while (true)
                {
                    var found = last ? output.LastOrDefault(match) : output.FirstOrDefault(match);
                    if (found != null)
                        return found;
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || process.HasExited)
                        throw new TimeoutException("The booking API stand-in printed no such line:\n" + string.Join("\n", output));
                    Monitor.Wait(output, left);
                }
            }
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
        }
    }
}
