using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SprayPaint.Tests
{
    /// <summary>
    /// Runs one of the stand-in hosts (stubs/ScheduleOneHost, stubs/GtfoHost) as a user does:
    /// `dotnet Host.dll args`, typed commands on standard input, the log read from standard output.
    /// </summary>
    public sealed class HostProcess : IDisposable
    {
        private readonly Process m_process;
        private readonly StringBuilder m_output = new StringBuilder();
        private readonly object m_lock = new object();

        public HostProcess(string host, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.ArgumentList.Add(HostDll(host));
            foreach (string arg in args) info.ArgumentList.Add(arg);
            m_process = new Process { StartInfo = info };
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lock) m_output.AppendLine(e.Data); };
            m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_lock) m_output.AppendLine(e.Data); };
            m_process.Start();
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        public string Output { get { lock (m_lock) return m_output.ToString(); } }

        /// <summary>Types one command line into the host.</summary>
        public void Send(string line)
        {
            m_process.StandardInput.WriteLine(line);
            m_process.StandardInput.Flush();
        }

        /// <summary>Waits until the log matches the pattern; fails with the log when it does not.</summary>
        public Match WaitFor(string pattern, int timeoutMs = 20000)
        {
            var regex = new Regex(pattern, RegexOptions.Multiline);
            var watch = Stopwatch.StartNew();
            while (true)
            {
                Match match = regex.Match(Output);
                if (match.Success) return match;
                if (watch.ElapsedMilliseconds > timeoutMs || m_process.HasExited && !regex.IsMatch(Output))
                {
                    if (m_process.HasExited) { m_process.WaitForExit(); match = regex.Match(Output); if (match.Success) return match; }
                    throw new TimeoutException("no match for " + pattern + " in host log:\n" + Output);
                }
                Thread.Sleep(20);
            }
        }

        /// <summary>Sends every line, then `quit`, and returns the whole log once the host exits.</summary>
        public string RunToEnd(string script, int timeoutMs = 60000)
        {
            foreach (string line in script.Split('\n')) if (line.Trim().Length > 0) Send(line.Trim());
            Send("quit");
            if (!m_process.WaitForExit(timeoutMs)) throw new TimeoutException("host did not quit:\n" + Output);
            m_process.WaitForExit();
            return Output;
        }

        /// <summary>Runs a host with a script and returns its log.</summary>
        public static string Run(string host, string script, params string[] args)
        {
            using var process = new HostProcess(host, args);
            return process.RunToEnd(script);
        }

        public void Dispose()
        {
            try { if (!m_process.HasExited) { Send("quit"); if (!m_process.WaitForExit(5000)) m_process.Kill(true); } } catch { }
            m_process.Dispose();
        }

        /// <summary>The host's assembly, built by the same configuration as the tests.</summary>
        private static string HostDll(string host)
        {
            string testDir = AppContext.BaseDirectory;
            string config = new DirectoryInfo(testDir.TrimEnd('/', '\\')).Parent.Name;
            return Path.Combine(RepoRoot(), "stubs", host, "bin", config, "net10.0", host + ".dll");
        }

        public static string RepoRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "SprayPaint.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>A fresh folder for one test's game files.</summary>
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "spraypaint-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Where stubs/GtfoHost keeps a game folder's files, and the tests' data.</summary>
    public static class GtfoGame
    {
        public static string Data(string name)
        {
            return Path.Combine(HostProcess.RepoRoot(), "tests", "SprayPaint.Tests", "data", name);
        }

        public static string Sprays(string game)
        {
            return Path.Combine(game, "BepInEx", "plugins", "SprayPaint", "Sprays");
        }

        public static string Config(string game)
        {
            return Path.Combine(game, "BepInEx", "config", "SprayPaint.cfg");
        }

        /// <summary>A game folder with the images (name, or name=data file) in Sprays/ and the .cfg text.</summary>
        public static string Game(string cfg, params string[] images)
        {
            string game = HostProcess.TempDir();
            Directory.CreateDirectory(Path.Combine(Sprays(game), "Received"));
            Directory.CreateDirectory(Path.GetDirectoryName(Config(game)));
            foreach (string image in images)
            {
                string[] pair = image.Split('=');
                File.Copy(Data(pair[pair.Length - 1]), Path.Combine(Sprays(game), pair[0]));
            }
            File.WriteAllText(Config(game), cfg + "\n");
            return game;
        }

        /// <summary>What each `screen` command printed, in order.</summary>
        public static string[] Screens(string log)
        {
            return Regex.Matches(log, @"--- screen \(frame \d+, \d+ items\) ---\r?\n(.*?)--- end screen ---", RegexOptions.Singleline)
                .Select(m => m.Groups[1].Value).ToArray();
        }
    }
}
