using System;
using System.Configuration;
using System.IO;
using System.Threading;
using FrontHost;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Enterprise.Tests
{
    /// <summary>
    /// One FrontHost per test run, on a fresh data folder. It is started through ExecuteAssembly so that
    /// FrontHost is the entry assembly: Mono reads the plug-ins' Settings from the entry assembly's config,
    /// which the build replaces with this project's App.config; their user settings are kept under the run's data folder.
    /// </summary>
    public static class TestHost
    {
        private static readonly Lazy<bool> started = new Lazy<bool>(() =>
        {
            var folder = Path.GetFullPath(ConfigurationManager.AppSettings["dataFolder"]);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            // The plug-ins' user settings (token caches) go to a folder of this run, not to one an earlier run left.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "user-data"));
            AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrontHost.exe"), new[] { "--no-console" });
            return true;
        });

        public static void Start() => _ = started.Value;

        /// <summary>
        /// A plug-in's stored records (its data.json) as last saved. The plug-ins rewrite the whole file, so a read
        /// that meets it half-written is made again; one that still fails after a second gives no records.
        /// </summary>
        public static JArray ReadRecords(string file)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return JArray.Parse(File.ReadAllText(file));
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                    if (attempt == 50) return new JArray();
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>Waits for what a plug-in's timer or another thread does; fails the test after the timeout.</summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > until) throw new TimeoutException("Condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }
    }
}
