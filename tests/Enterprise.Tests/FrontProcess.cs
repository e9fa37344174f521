using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Enterprise.Tests
{
    /// <summary>
    /// FrontHost as a process of its own, driven through its typed commands: for settings a plug-in reads once per
    /// process (the test host has one value of each) and for serial customer displays (SerialDevice). It runs in a
    /// copy of the test output with this project's config, changed as given; services not named are left out, so it
    /// listens only at the ports given. stubs/PtyModemLines is preloaded, so that Mono opens pseudo-terminals as ports.
    /// </summary>
    public sealed class FrontProcess : IDisposable
    {
        private static readonly Lazy<string> modemLines = new Lazy<string>(() =>
        {
            var library = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pty-modem-lines.so");
            Run("gcc", $"-shared -fPIC -o \"{library}\" \"{Path.ChangeExtension(library, ".c")}\" -ldl");
            return library;
        });

        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();
        public string Folder { get; }

        /// <param name="settings">"key=value": a key of appSettings, else a setting in the config section named; "env:NAME=value" sets the process's environment.</param>
        public FrontProcess(string name, string section, params string[] settings)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Folder = Path.Combine(bin, "process-" + name);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            var given = settings.Select(s => s.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            var config = XDocument.Load(Path.Combine(bin, "FrontHost.exe.config"));
            var appSettings = config.Root.Element("appSettings").Elements("add").ToList();
            appSettings.Where(a => ((string)a.Attribute("key")).StartsWith("service:") && !given.ContainsKey((string)a.Attribute("key"))).Remove();
            var plugin = config.Root.Element("applicationSettings").Element(section);
            foreach (var pair in given.Where(p => !p.Key.StartsWith("env:")))
            {
                var add = appSettings.FirstOrDefault(a => (string)a.Attribute("key") == pair.Key);
                if (add != null)
                {
                    add.SetAttributeValue("value", pair.Value);
                    continue;
                }
                var setting = plugin.Elements("setting").FirstOrDefault(s => (string)s.Attribute("name") == pair.Key);
                if (setting == null)
                    plugin.Add(setting = new XElement("setting", new XAttribute("name", pair.Key), new XAttribute("serializeAs", "String")));
                setting.SetElementValue("value", pair.Value);
            }
            config.Save(Path.Combine(Folder, "FrontHost.exe.config"));

            var start = new ProcessStartInfo("mono", "FrontHost.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["LD_PRELOAD"] = modemLines.Value;
            // Its plug-ins' user settings (token caches) go to its own folder, made new above, not to one an earlier
            // run or process left: also when no test has started TestHost yet.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Folder, "user-data");
            foreach (var pair in given.Where(p => p.Key.StartsWith("env:")))
                start.EnvironmentVariables[pair.Key.Substring(4)] = pair.Value;
            process = Process.Start(start);
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            new Thread(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) >= 0)
                    lock (output) output.Append((char)c);
            }) { IsBackground = true }.Start();
            try
            {
                Prompt(0);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        private static void Run(string file, string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments} failed");
            }
        }

        /// <summary>Waits for the console's prompt after the output from position on; returns that output.</summary>
        private string Prompt(int from)
        {
            string text = null;
            TestHost.WaitUntil(() =>
            {
                lock (output) text = output.ToString(from, output.Length - from);
                return text.EndsWith("> ");
            }, 30);
            return text.Substring(0, text.Length - 2).Trim();
        }

        /// <summary>Types a command, as a cashier does; returns what FrontHost answered.</summary>
        public string Command(string line)
        {
            int from;
            lock (output) from = output.Length;
            process.StandardInput.WriteLine(line);
            return Prompt(from);
        }

        /// <summary>FrontHost's log so far: the plug-ins' lines and every request the services got.</summary>
        public string Log() => File.ReadAllText(Path.Combine(Folder, "test-data", "FrontHost.log"));

        /// <summary>Types quit; whether FrontHost ended within 5 s.</summary>
        public bool Quit()
        {
            process.StandardInput.WriteLine("quit");
            return process.WaitForExit(5000);
        }

        public void Dispose()
        {
            if (!process.HasExited && !Quit()) process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// The stand-in of a serial customer display: a socat pseudo-terminal pair; Port is given to the plug-in as its
    /// COM port, the other end is read here as the device would read it. A talking one also keeps sending status text
    /// with no line end, as long as it lives.
    /// </summary>
    public sealed class SerialDevice : IDisposable
    {
        private readonly Process socat;
        private readonly MemoryStream received = new MemoryStream();
        private volatile bool disposed;
        public string Port { get; }

        public SerialDevice(string folder, bool talking = false)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            Port = Path.Combine(folder, "com");
            var device = Path.Combine(folder, "device");
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={device}") { UseShellExecute = false });
            FileStream stream;
            try
            {
                TestHost.WaitUntil(() => File.Exists(Port) && File.Exists(device), 10);
                stream = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
            new Thread(() =>
            {
                var buffer = new byte[4096];
                try
                {
                    int n;
                    while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                        lock (received) received.Write(buffer, 0, n);
                }
                catch (IOException)
                {
                    // socat ended
                }
            }) { IsBackground = true }.Start();
            if (talking)
                new Thread(() =>
                {
                    var status = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("status ", 512)));
                    try
                    {
                        using (var output = new FileStream(device, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                            while (!disposed)
                            {
                                output.Write(status, 0, status.Length);
                                output.Flush();
                            }
                    }
                    catch (IOException)
                    {
                        // socat ended
                    }
                }) { IsBackground = true }.Start();
        }

        /// <summary>What a display of this type (1 Display, 3 Mertech, 4 Qr3) gets to show the QR.</summary>
        public static byte[] ShowFrame(int type, string qr)
        {
            var data = Encoding.UTF8.GetBytes(qr);
            switch (type)
            {
                case 1: return Encoding.UTF8.GetBytes("qr=" + qr + "\n");
                case 3: return new byte[] { 0x02, 0xF2, 0x02, (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).Concat(new byte[] { 0x02, 0xF2, 0x03 }).ToArray();
                default: return Encoding.UTF8.GetBytes("[QR]" + qr + "\r\n");
            }
        }

        /// <summary>What clears a display of this type (Qr3 is also switched off).</summary>
        public static byte[] ClearFrame(int type)
        {
            switch (type)
            {
                case 1: return Encoding.UTF8.GetBytes("img=\n\n");
                case 3: return new byte[] { 0x02, 0xF0, 0x03, 0x43, 0x4C, 0x53, 0x03 };
                default: return Encoding.UTF8.GetBytes("[CQ]\r\n[OFF]\r\n");
            }
        }

        /// <summary>Every byte the display got so far.</summary>
        public byte[] Received
        {
            get { lock (received) return received.ToArray(); }
        }

        public void Dispose()
        {
            disposed = true;
            if (!socat.HasExited) socat.Kill();
            socat.Dispose();
        }
    }
}
