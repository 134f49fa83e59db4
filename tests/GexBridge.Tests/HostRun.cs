/*
 * Runs the example host as a child process through dotnet and Host.dll, writes commands to its
 * standard input, and queues each line of its standard output. Client connects over TCP to the
 * indicator's port, and a background thread queues each line it receives. Both wait through
 * Lines.Next, which takes queued lines until one holds the text, so earlier lines that don't match
 * are consumed and lost. Callers must therefore wait for expected lines in the order they arrive.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GexBridge.Tests
{
    /// <summary>The example host (the platform's part) in its own process, fed commands on standard input.</summary>
    sealed class HostRun : IDisposable
    {
        readonly Process _process;
        readonly BlockingCollection<string> _log = new BlockingCollection<string>();

        public HostRun()
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            _process = Process.Start(start);
            // A null Data marks the end of the output stream, so it is not queued.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) _log.Add(e.Data); };
            _process.BeginOutputReadLine();
        }

        /// <summary>
        /// Today's UTC date plus the days, in the same yyyy-MM-dd form that Core uses in serie ids;
        /// for example, 0 gives today's date.
        /// </summary>
        public static string Expiry(int days) => DateTime.UtcNow.Date.AddDays(days).ToString("yyyy-MM-dd");

        public void Send(params string[] lines)
        {
            foreach (string line in lines) _process.StandardInput.WriteLine(line);
            // Flushing hands the commands to the host now rather than leaving them buffered.
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for a log line that holds the text.</summary>
        public string Log(string text, int seconds = 10)
        {
            return Lines.Next(_log, text, seconds) ?? throw new TimeoutException("no log line with " + text);
        }

        public void Dispose()
        {
            try
            {
                // Closing standard input ends the host's command stream. It then gets ten seconds
                // to exit before being killed, and any exception is swallowed so Dispose never
                // throws.
                _process.StandardInput.Close();
                if (!_process.WaitForExit(10000)) _process.Kill();
            }
            catch { }
        }
    }

    /// <summary>A TCP client of the indicator's port; a thread reads its lines.</summary>
    sealed class Client : IDisposable
    {
        readonly TcpClient _tcp;
        readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public Client(int port)
        {
            _tcp = new TcpClient("127.0.0.1", port);
            var reader = new StreamReader(_tcp.GetStream());
            new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null) _lines.Add(line);
                }
                catch { }
            }) { IsBackground = true }.Start();
            Thread.Sleep(300); // the listener accepts on its own thread
        }

        /// <summary>The next line that holds the text, or null when none comes within the time.</summary>
        public string Line(string text, int seconds = 5) => Lines.Next(_lines, text, seconds);

        public void Dispose() => _tcp.Dispose();
    }

    static class Lines
    {
        public static string Next(BlockingCollection<string> lines, string text, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // The remaining time is recomputed on each take and clamped at zero, so once the
            // deadline passes TryTake only checks the queue without blocking.
            while (lines.TryTake(out string line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (line.Contains(text)) return line;
            return null;
        }
    }
}
