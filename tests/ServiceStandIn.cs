/*
 * Starts ElsaviaService as a child dotnet process and collects every line it prints into one
 * shared list. Tests then block until a line that matches a predicate appears. Messages go to the
 * process as one JSON line each on its stdin, and lines starting with "<< " are parsed back as
 * messages from the plug-in. The output handler runs on another thread, so the list is guarded by
 * its own monitor, and each new line wakes the waiters. The constructor waits for the "listening"
 * line, so Url is set before any caller can use it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.TallaRel.Tests
{
    /// <summary>
    /// Runs the ELSAVIA service stand-in (stubs/ElsaviaService) and reads what it prints: "<< msg" from the plug-in,
    /// ">> msg" to it, "http ...", "logs saved ...".
    /// </summary>
    public sealed class ServiceStandIn : IDisposable
    {
        /// <summary>
        /// The child process. It is killed in Dispose.
        /// </summary>
        private readonly Process process;
        /// <summary>
        /// Every stdout line in arrival order. The list is never cleared, so a wait can match a
        /// line printed before it began; callers tell messages apart by unique ids.
        /// </summary>
        private readonly List<string> lines = new List<string>();

        public ServiceStandIn(params string[] args)
        {
            // tests/bin/<Configuration>/net48 -> stubs/ElsaviaService/bin/<Configuration>/net10.0
            var output = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // Four Parent steps go from the net48 output folder up to the repository root.
            // output.Parent.Name is the build configuration, reused to find the service's own
            // build.
            var root = output.Parent.Parent.Parent.Parent.FullName;
            var dll = Path.Combine(root, "stubs", "ElsaviaService", "bin", output.Parent.Name, "net10.0", "ElsaviaService.dll");
            StubsFolder = Path.Combine(root, "stubs", "ElsaviaService");
            // Port 0 lets the service pick a free port, which it reports in its "listening" line.
            // Each extra argument is quoted so that paths with spaces stay whole.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --port 0 " + string.Join(" ", args.Select(x => $"\"{x}\"")))
            {
                // Redirecting stdin and stdout requires UseShellExecute to be false.
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = StubsFolder
            });
            process.OutputDataReceived += (sender, e) =>
            {
                // A null Data marks the end of the output stream and is not added as a line.
                if (e.Data == null)
                    return;
                lock (lines)
                {
                    lines.Add(e.Data);
                    // PulseAll wakes every WaitLine call blocked on the list so it can scan again.
                    System.Threading.Monitor.PulseAll(lines);
                }
            };
            // Reading starts only after the handler is attached, so no line is lost.
            process.BeginOutputReadLine();
            Url = WaitLine(x => x.StartsWith("listening ")).Substring("listening ".Length);
        }

        public string StubsFolder { get; }
        public string Url { get; }
        public string WebSocketUrl => Url.Replace("http://", "ws://") + "ws";

        public IReadOnlyList<string> Lines
        {
            // Returns a copy taken under the lock, so callers can enumerate it while new output
            // keeps arriving.
            get { lock (lines) return lines.ToArray(); }
        }

        /// <summary>
        /// Scans the whole list from the start on every wake-up, so the earliest matching line is
        /// returned, even one printed before the call.
        /// </summary>
        public string WaitLine(Func<string, bool> match, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            lock (lines)
            {
                while (true)
                {
                    var line = lines.FirstOrDefault(match);
                    if (line != null)
                        return line;
                    var left = until - DateTime.Now;
                    // When the time is up, the exception lists up to the last 15 lines. With fewer
                    // lines, Skip gets a negative count and keeps them all.
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException("service stand-in printed no such line; last lines:\n" + string.Join("\n", lines.Skip(lines.Count - 15)));
                    // Monitor.Wait releases the lock while waiting. It returns on PulseAll or when
                    // the remaining time runs out, and the loop then checks again.
                    System.Threading.Monitor.Wait(lines, left);
                }
            }
        }

        /// <summary>A message the plug-in sent that matches.</summary>
        public JObject WaitReceived(Func<JObject, bool> match, int seconds = 20)
        {
            // Only "<< " lines are parsed for the predicate, and the matching line is parsed a
            // second time for the return value.
            return JObject.Parse(WaitLine(x => x.StartsWith("<< ") && match(JObject.Parse(x.Substring(3))), seconds).Substring(3));
        }

        public void Send(object message)
        {
            // One message per line, flushed so the process reads it at once.
            process.StandardInput.WriteLine(JsonConvert.SerializeObject(message));
            process.StandardInput.Flush();
        }

        /// <summary>Sends a request of the service and returns the plug-in's answer.</summary>
        public JObject Request(string method, object data = null, int seconds = 20)
        {
            // A fresh id each call. The reply must match both id and method, so a message under
            // another method with the same id is not taken as the answer.
            var id = Guid.NewGuid().ToString();
            Send(new { method, id, data = data ?? new { }, request_id = "r-" + id, version = "1" });
            return WaitReceived(x => (string)x["id"] == id && (string)x["method"] == method, seconds);
        }

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException when the process has already exited; that
                // case is ignored so Dispose still releases the handle.
                process.Kill();
            }
            catch (InvalidOperationException)
            {
            }
            process.Dispose();
        }
    }
}
