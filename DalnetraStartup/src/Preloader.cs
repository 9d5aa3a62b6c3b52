using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using Mono.Cecil;

namespace Dalnetra.Startup
{
    /// <summary>
    /// Runs before every BepInEx plugin and launches the splash window while Valheim is
    /// loading. The window runs as its own process and is fed the game's live log.
    /// </summary>
    public static class Preloader
    {
        static readonly Predicate<string> IsBatchMode = s => s.Equals("-batchmode", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// No assemblies are targeted; only Initialize is used, as a startup hook.
        /// </summary>
        public static IEnumerable<string> TargetDLLs
        {
            get { yield break; }
        }

        public static void Patch(AssemblyDefinition unused) { }

        public static void Initialize()
        {
            using (Process game = Process.GetCurrentProcess())
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT ||
                    !string.Equals(game.ProcessName, "valheim", StringComparison.OrdinalIgnoreCase) ||
                    Array.Exists(Environment.GetCommandLineArgs(), IsBatchMode))
                    return; // no splash outside the Windows desktop game
                string exe = Path.Combine(Path.GetDirectoryName(typeof(Preloader).Assembly.Location), "DalnetraSplash.exe");
                if (!File.Exists(exe)) return;
                try // best-effort: never crash the game it presents
                {
                    ProcessStartInfo start = new ProcessStartInfo(exe, game.Id.ToString())
                    {
                        UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true
                    };
                    Process child = Process.Start(start);
                    SplashLog log = new SplashLog(child);
                    Logger.Listeners.Add(log);
                    // Background thread, so it never keeps the game from exiting.
                    new Thread(log.WriteLines) { IsBackground = true, Name = "Dalnetra Splash" }.Start();
                }
                catch (Exception e) { Logger.CreateLogSource("Dalnetra Splash").LogWarning(e.Message); }
            }
        }

        // Forwards the live log to the splash's stdin.
        sealed class SplashLog : ILogListener
        {
            static readonly char[] NewLine = { '\r', '\n' };
            readonly Process child;
            volatile bool closed;
            string pending; // freshest status, overwritten before the splash wakes

            public SplashLog(Process child) { this.child = child; }

            public void LogEvent(object sender, LogEventArgs entry)
            {
                // Once closed, the listener stays registered but drops every entry.
                if (closed || entry.Data == null) return;
                string line = entry.ToString().TrimEnd();
                int split = line.IndexOfAny(NewLine);
                // The splash reads one status per line, so a multi-line entry keeps only its first
                // line.
                if (split >= 0) line = line.Substring(0, split); // never a newline in the stream
                // 511 characters plus the ellipsis keeps every line at 512 characters.
                if (line.Length > 512) line = line.Substring(0, 511) + "…";
                Interlocked.Exchange(ref pending, line);
            }

            public void WriteLines()
            {
                try
                {
                    // No byte order mark, so the first line the splash reads starts with the text
                    // itself.
                    using (StreamWriter stdin = new StreamWriter(child.StandardInput.BaseStream, new UTF8Encoding(false)))
                        while (!closed && !child.HasExited)
                        {
                            // Takes and clears the newest line in one step. Lines logged between
                            // polls are overwritten, so the splash gets at most one line per 100
                            // ms, always the latest.
                            string line = Interlocked.Exchange(ref pending, null);
                            if (line != null) { stdin.WriteLine(line); stdin.Flush(); }
                            Thread.Sleep(100);
                        }
                }
                catch (IOException) { } // the splash has gone away
                finally { Dispose(); child.Dispose(); }
            }

            public void Dispose()
            {
                closed = true;
                Interlocked.Exchange(ref pending, null);
            }
        }
    }
}
