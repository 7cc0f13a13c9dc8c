using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalteRex.Gui.Training.Terminal
{
    public static class ProcessOutput
    {
        /// <summary>Reads chunks until EOF rather than whole lines, so output
        /// without a trailing newline (such as carriage-return progress bars)
        /// is shown as soon as it arrives.</summary>
        public static async Task PumpAsync(StreamReader reader, Action<string> output)
        {
            // Chunks are cut at 4096 characters regardless of content, so an escape sequence can
            // be split across two writes; the buffer's parser keeps its state between writes, so
            // this is harmless.
            var buffer = new char[4096];
            try
            {
                int n;
                // Pipes closed or disposed while the process is being torn down surface as IO or
                // disposed exceptions, which simply end the pump.
                while ((n = await reader.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    output(new string(buffer, 0, n));
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
            }
        }

        /// <summary>The command line a process was started with, prefixed by
        /// the chosen environment variables it sets, in Windows cmd syntax.</summary>
        public static string CommandLine(ProcessStartInfo psi, params string[] shownEnvironment)
        {
            // Empty arguments and arguments with whitespace or quotes are wrapped in quotes with
            // inner quotes backslash-escaped, e.g. a b"c becomes "a b\"c".
            string Quote(string s) => s.Length == 0 || s.Any(c => char.IsWhiteSpace(c) || c == '"')
                ? "\"" + s.Replace("\"", "\\\"") + "\""
                : s;
            // Only the requested variables that the start info actually sets are shown, each as
            // "set K=V && " in the order requested.
            var env = string.Concat(
                shownEnvironment.Where(psi.Environment.ContainsKey)
                    .Select(k => $"set {k}={psi.Environment[k]} && "));
            return env + string.Join(' ', new[] { psi.FileName }.Concat(psi.ArgumentList).Select(Quote));
        }

        /// <summary>
        /// Elapsed time switches format at one hour, e.g. 75 seconds shows as 1:15 and 3725 seconds
        /// as 1:02:05; a zero exit code is green, anything else red.
        /// </summary>
        public static string ExitLine(int code, TimeSpan elapsed) =>
            TerminalBuffer.FormatLine($"[process exited with code {code} after {(elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"m\:ss"))}]", code == 0 ? TerminalBuffer.OkColor : TerminalBuffer.ErrorColor);
    }
}
