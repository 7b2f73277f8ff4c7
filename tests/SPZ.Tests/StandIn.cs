/*
 * Runs a helper console program from the stubs folder under mono, with redirected input and
 * output. Every printed line is recorded in a list guarded by its own lock, and tests can send
 * lines and wait for output. The output handler adds lines and pulses the list's monitor, and
 * WaitFor waits on that same monitor, so each new line wakes a waiter to scan again. Root finds
 * the repository by walking up to SPZ.sln, and other tests use it to locate built programs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SPZ.Tests
{
    /// <summary>
    /// Starts a stand-in console program of stubs/ (stubs/Name/bin/Debug/net48/Name.exe) under Mono,
    /// collects what it prints, and stops it when disposed.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        readonly Process m_process;
        readonly List<string> m_lines = new List<string>();

        public StandIn(string name, string args)
        {
            string exe = Path.Combine(Root, "stubs", name, "bin", "Debug", "net48", name + ".exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            m_process = Process.Start(psi);
            // e.Data is null at the end of the stream and is skipped; PulseAll wakes any WaitFor
            // in progress.
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_lines) { m_lines.Add(e.Data); Monitor.PulseAll(m_lines); } };
            m_process.BeginOutputReadLine();
        }

        /// <summary>The repository's root: the first folder upwards that holds SPZ.sln.</summary>
        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                // Walks up from the test's base directory; the loop ends only at a folder that
                // holds SPZ.sln.
                while (!File.Exists(Path.Combine(dir.FullName, "SPZ.sln")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public void Send(string line)
        {
            m_process.StandardInput.WriteLine(line);
            // Flushed so the child reads the line now rather than when the buffer fills.
            m_process.StandardInput.Flush();
        }

        /// <summary>Waits until a printed line contains the text; returns that line or null.</summary>
        public string WaitFor(string text, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            lock (m_lines)
            {
                // seen keeps the scan position across waits, so each line is checked once, and
                // lines printed before the call count too.
                int seen = 0;
                while (true)
                {
                    for (; seen < m_lines.Count; seen++)
                        if (m_lines[seen].Contains(text))
                            return m_lines[seen];
                    TimeSpan left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                        return null;
                    // Wait releases the lock so the handler can add lines, and returns on a pulse
                    // or when the time left runs out; the loop then scans again.
                    Monitor.Wait(m_lines, left);
                }
            }
        }

        public string[] Lines
        {
            // A copy taken under the lock, so callers can read it while output keeps arriving.
            get { lock (m_lines) return m_lines.ToArray(); }
        }

        public void Dispose()
        {
            try
            {
                // Kills the child if it still runs and waits up to 5 s; an
                // InvalidOperationException from a process already gone is ignored so Dispose does
                // not fail.
                if (!m_process.HasExited)
                    m_process.Kill();
                m_process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
