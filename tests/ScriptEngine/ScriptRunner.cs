using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ScriptEngineComponent;

namespace Sdk.Tests
{
    /// <summary>
    /// Runs a script through the start (ConsoleHost.Run, as Main does) and returns what it printed:
    /// the script file's result or error, one result per input line, Debug.writeln lines and errors
    /// of queued callbacks. Input ends after the lines, once the output contains `until` (or after
    /// timeoutMs), so callbacks from background work can arrive first.
    /// </summary>
    public static class ScriptRunner
    {
        public static string Run(string script, string[] lines = null, string until = null, int timeoutMs = 10000)
        {
            string folder = Path.Combine(Path.GetTempPath(), "scriptrunner-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "app.js");
            File.WriteAllText(file, script);
            CapturingWriter output = new CapturingWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                ConsoleHost.Run(new[] { file }, new WaitingReader(lines ?? new string[0], output, until, timeoutMs), output, ConsoleHost.PublishedClasses);
            }
            finally
            {
                Console.SetOut(console);
                Directory.Delete(folder, true);
            }
            return output.Text;
        }

        private class WaitingReader : TextReader
        {
            private readonly Queue<string> lines;
            private readonly CapturingWriter output;
            private readonly string until;
            private readonly int timeoutMs;

            internal WaitingReader(string[] lines, CapturingWriter output, string until, int timeoutMs)
            {
                this.lines = new Queue<string>(lines);
                this.output = output;
                this.until = until;
                this.timeoutMs = timeoutMs;
            }

            public override string ReadLine()
            {
                if (lines.Count > 0)
                {
                    return lines.Dequeue();
                }
                Stopwatch watch = Stopwatch.StartNew();
                while (until != null && !output.Text.Contains(until) && watch.ElapsedMilliseconds < timeoutMs)
                {
                    Thread.Sleep(20);
                }
                return null;
            }
        }
    }
}
