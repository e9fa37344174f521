// Stand-in of the front program: loads the plug-in assemblies named in its config, creates each
// IFrontPlugin class, and starts the replacements of the outside services (stubs/Services) on loopback.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Resto.Front.Api;

namespace FrontHost
{
    public static class Host
    {
        public static HostLog Log { get; private set; }
        public static OperationService Operations { get; private set; }
        public static NotificationService Notifications { get; private set; }
        public static string DataFolder { get; private set; }
        /// <summary>The plug-in objects created, by their class name.</summary>
        public static readonly Dictionary<string, object> Plugins = new Dictionary<string, object>();
        /// <summary>What each plug-in constructor that threw said, by the plug-in's class name.</summary>
        public static readonly Dictionary<string, Exception> PluginErrors = new Dictionary<string, Exception>();
        public static Services.ServiceSet Services { get; private set; }
        /// <summary>Plug-in assemblies that called PluginContext.Shutdown; their plug-ins are stopped.</summary>
        public static readonly HashSet<Assembly> ShutDown = new HashSet<Assembly>();
        private static TimeSpan startTimeout;

        /// <summary>Starts the services, sets PluginContext and creates the plug-ins; a second call does nothing.</summary>
        public static void Start()
        {
            if (Operations != null) return;
            var settings = ConfigurationManager.AppSettings;
            DataFolder = Path.GetFullPath(settings["dataFolder"] ?? "data");
            Directory.CreateDirectory(DataFolder);
            Log = new HostLog(Path.Combine(DataFolder, "FrontHost.log"), settings["logToConsole"] == "true");
            Operations = new OperationService();
            Notifications = new NotificationService();
            PluginContext.Log = Log;
            PluginContext.Operations = Operations;
            PluginContext.Notifications = Notifications;
            PluginContext.Integration = new IntegrationService();
            PluginContext.ShutdownHandler = Shutdown;
            startTimeout = TimeSpan.FromSeconds(int.Parse(settings["pluginStartTimeout"] ?? "30"));
            Services = global::Services.ServiceSet.Start(settings, Log.Info);
            foreach (var name in (settings["plugins"] ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                LoadPlugin(name.Trim());
        }

        private static bool IsPlugin(Type type)
        {
            try
            {
                return typeof(IFrontPlugin).IsAssignableFrom(type) && !type.IsAbstract && !type.IsInterface;
            }
            catch (TypeLoadException)
            {
                // A type whose fields need WPF does not load under Mono; it is no plug-in class.
                return false;
            }
        }

        private static void LoadPlugin(string assemblyName)
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.Load(assemblyName);
            }
            catch (Exception e)
            {
                Log.Error($"Plug-in assembly {assemblyName} not loaded: {e.Message}");
                PluginErrors[assemblyName] = e;
                return;
            }
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types built on WPF classes do not load under Mono; the others do.
                types = e.Types.Where(t => t != null).ToArray();
            }
            foreach (var type in types.Where(IsPlugin))
            {
                Log.Info($"Creating plug-in {type.FullName}");
                // Each plug-in starts apart, as in the front: one whose constructor waits (for a monitor, a device)
                // holds up the others no longer than pluginStartTimeout, and is listed once its constructor returns.
                var starting = new Thread(() => CreatePlugin(type)) { IsBackground = true, Name = type.Name };
                starting.Start();
                if (!starting.Join(startTimeout))
                    Log.Warn($"Plug-in {type.FullName} is still starting after {startTimeout.TotalSeconds} s");
            }
        }

        private static void CreatePlugin(Type type)
        {
            try
            {
                var plugin = Activator.CreateInstance(type, true);
                lock (Plugins)
                {
                    Plugins[type.Name] = plugin;
                    if (ShutDown.Contains(type.Assembly)) Shutdown(type.Assembly, "while starting");
                }
            }
            catch (Exception e)
            {
                var error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                lock (Plugins) PluginErrors[type.Name] = error;
                Log.Error($"Plug-in {type.FullName} failed to start: {error}");
            }
        }

        /// <summary>PluginContext.Shutdown: the calling assembly's plug-ins are disposed and listed as shut down.</summary>
        private static void Shutdown(Assembly assembly, string reason)
        {
            Log.Warn($"Plug-in assembly {assembly.GetName().Name} shuts down: {reason}");
            lock (Plugins)
            {
                ShutDown.Add(assembly);
                foreach (var name in Plugins.Keys.Where(k => Plugins[k].GetType().Assembly == assembly).ToList())
                {
                    ((IDisposable)Plugins[name]).Dispose();
                    Plugins.Remove(name);
                    PluginErrors[name] = new OperationCanceledException("shut down: " + reason);
                }
            }
        }
    }

    public class IntegrationService : IIntegrationService
    {
        /// <summary>Each plug-in gets a folder of its own, named after its assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDataStorageDirectoryPath()
        {
            var folder = Path.Combine(Host.DataFolder, Assembly.GetCallingAssembly().GetName().Name);
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    public class HostLog : ILog
    {
        private readonly string file;
        private readonly bool toConsole;
        public readonly List<string> Lines = new List<string>();

        public HostLog(string file, bool toConsole)
        {
            this.file = file;
            this.toConsole = toConsole;
        }

        private void Write(string level, string message)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} {level} {message}";
            lock (Lines)
            {
                Lines.Add(line);
                File.AppendAllText(file, line + Environment.NewLine);
            }
            if (toConsole) Console.Error.WriteLine(line);
        }

        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void ErrorFormat(string format, params object[] args) => Error(string.Format(format, args));
    }
}
