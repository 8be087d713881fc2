/*
 * Starts a node process through "ip netns exec lanbus-N" and gathers its output and error lines,
 * trimmed, into one list guarded by a lock. Each new line wakes any WaitFor callers, who then
 * recount. The constructor returns only after the bus has logged its start line. Dispose closes
 * standard input so the node's read loop ends, and kills the whole process tree if the node has
 * not exited after five seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Garretor.LanBuses.Tests
{
    /// <summary>
    /// An examples/LanBusNode process in the test LAN's namespace lanbus-N (stubs/lan.sh), driven
    /// through its standard input and read from its output and error output.
    /// </summary>
    internal sealed class LanNode : IDisposable
    {
        private readonly Process _process;

        private readonly List<string> _lines = new List<string>();

        public LanNode(int nodeId, int nodeCount = 3, params string[] moreIPs)
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "LanBusNode.dll");
            // Default IPs get IDs 1 to nodeCount, and extra IPs follow them; with nodeCount 3 and
            // one extra IP, the extra IP becomes node 4.
            var ips = Enumerable.Range(1, nodeCount).Select(IP).Concat(moreIPs);
            _process = Run(nodeId, new[] { "dotnet", dll, nodeId.ToString() }.Concat(ips));
            DataReceivedEventHandler read = (sender, e) =>
            {
                lock (_lines)
                {
                    // A null Data marks the end of a stream; the pulse still wakes waiters so they
                    // can recount.
                    if (e.Data != null) _lines.Add(e.Data.Trim());
                    Monitor.PulseAll(_lines);
                }
            };
            _process.OutputDataReceived += read;
            _process.ErrorDataReceived += read;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Waiting for the receive start line keeps typed commands from being sent before the
            // node can receive.
            WaitFor($"LanBus [IP]:{IP(nodeId)},[Port]:1024,启动接收!");
        }

        public static string IP(int nodeId) => $"10.99.0.{nodeId}";

        /// <summary>Starts a command in the namespace of node N.</summary>
        public static Process Run(int nodeId, IEnumerable<string> command)
        {
            // Standard input is redirected so that Type can write lines and Dispose can close the
            // input.
            var startInfo = new ProcessStartInfo("ip") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { "netns", "exec", $"lanbus-{nodeId}" }.Concat(command))
            {
                startInfo.ArgumentList.Add(arg);
            }
            return Process.Start(startInfo);
        }

        public void Type(string line) => _process.StandardInput.WriteLine(line);

        public int Count(string line)
        {
            lock (_lines) return _lines.Count(l => l == line);
        }

        /// <summary>Waits up to ten seconds until the node has printed the line the given times.</summary>
        public void WaitFor(string line, int times = 1)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            lock (_lines)
            {
                // Lines must match exactly, after trimming. Monitor.Wait releases the lock so the
                // output handler can add lines, and it returns false on timeout, which fails the
                // assert with every line seen so far. The loop recounts because a pulse follows
                // every line, not only matching ones.
                while (_lines.Count(l => l == line) < times)
                {
                    var left = deadline - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero && Monitor.Wait(_lines, left),
                        $"no \"{line}\" x{times} in:\n" + string.Join("\n", _lines));
                }
            }
        }

        public void Dispose()
        {
            _process.StandardInput.Close();
            // Kill(true) also ends child processes, here the dotnet process started under ip.
            if (!_process.WaitForExit(5000)) _process.Kill(true);
            _process.Dispose();
        }
    }
}
