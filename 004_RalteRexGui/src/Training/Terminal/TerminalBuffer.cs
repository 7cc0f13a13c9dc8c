using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using Avalonia.Media;
using Avalonia.Threading;

namespace RalteRex.Gui.Training.Terminal
{
    /// <summary>Style a cell is drawn with. Each distinct style is stored once
    /// in the buffer's style table; cells only carry a one-byte index into it.</summary>
    public readonly record struct TerminalStyle(Color Foreground, bool Bold, bool Dim);

    /// <summary>One terminal row. Plain text plus a parallel per-character
    /// style-id stream; raises <see cref="Changed"/> so the owning view
    /// invalidates only this row rather than the whole panel.</summary>
    public sealed class TerminalLine
    {
        internal readonly StringBuilder Chars = new();
        internal readonly List<byte> StyleIds = new();   // parallel to Chars

        public TerminalLine(TerminalBuffer owner) => Owner = owner;
        public TerminalBuffer Owner { get; }
        public int Length => Chars.Length;
        public event EventHandler Changed;

        /// <summary>Writes one cell, padding with default-styled spaces when
        /// the cursor is past the end of the row.</summary>
        internal void Put(int col, char c, byte style)
        {
            // Columns skipped by tab, cursor-forward or column moves are filled with default-style
            // spaces, so Chars and StyleIds always keep the same length.
            while (Chars.Length < col)
            {
                Chars.Append(' ');
                StyleIds.Add(0);
            }

            if (col < Chars.Length)
            {
                Chars[col] = c;
                StyleIds[col] = style;
            }
            else
            {
                Chars.Append(c);
                StyleIds.Add(style);
            }
        }

        /// <summary>Erase from a column to the end of the row. Truncates rather
        /// than blanking so the row doesn't keep its old length.</summary>
        internal void EraseFrom(int col)
        {
            if (col < Chars.Length)
            {
                // StyleIds must shrink by the same amount, or Runs would pair characters with the
                // wrong styles.
                Chars.Length = col;
                StyleIds.RemoveRange(col, StyleIds.Count - col);
            }
        }

        internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

        /// <summary>Runs of uniform style, for drawing: (column, text, style).</summary>
        public IEnumerable<(int Col, string Text, TerminalStyle Style)> Runs()
        {
            int start = 0;
            // A run closes when the style id changes or at the end of the row; an empty row yields
            // no runs.
            for (int i = 1; i <= Chars.Length; i++)
                if (i == Chars.Length || StyleIds[i] != StyleIds[start])
                {
                    yield return (start, Chars.ToString(start, i - start),
                        Owner.Styles[StyleIds[start]]);
                    start = i;
                }
        }

        /// <summary>
        /// Trailing padding and erased-but-blank cells are dropped from copied text.
        /// </summary>
        public override string ToString() => Chars.ToString().TrimEnd();
    }

    /// <summary>A minimal VT100/ANSI terminal grid.
    ///
    /// Supports plain text, <c>\n</c> <c>\r</c> <c>\t</c> <c>\b</c>, cursor
    /// up/down/left/right and to column, erase in line, SGR colours (16, 256
    /// and 24‑bit), and the <see cref="FreshLine"/> marker. Other escape
    /// sequences are swallowed rather than printed raw.</summary>
    public sealed class TerminalBuffer
    {
        public const int MaxLines = 5_000;

        public const string Reset = "\u001b[0m";
        public const string CommandColor = "\u001b[1;93m";  // bold bright yellow, for echoed commands
        public const string InfoColor = "\u001b[96m";
        public const string ErrorColor = "\u001b[91m";
        public const string OkColor = "\u001b[92m";
        public const string DimColor = "\u001b[2;37m";

        /// <summary>Text is appended from worker threads and arrives in bursts,
        /// so writers merely enqueue and one coalesced UI post drains. Posting
        /// per write would flood the dispatcher queue.</summary>
        private readonly ConcurrentQueue<string> _pending = new();
        /// <summary>
        /// Set to 1 while a Drain post is pending, so only the first Write of a burst posts.
        /// </summary>
        private int _drainQueued;

        public ObservableCollection<TerminalLine> Lines { get; } = new();
        public List<TerminalStyle> Styles { get; } = new();

        private readonly Dictionary<TerminalStyle, byte> _styleIds = new();

        /// <summary>The cell‑grid cursor and active pen, mutated only on the UI
        /// thread by <see cref="Drain"/>.</summary>
        private int _row, _col;
        private byte _styleId;
        private TerminalStyle _style = new(DefaultForeground, false, false);

        public TerminalBuffer()
        {
            // Style 0 is the default pen.
            Styles.Add(_style);
            _styleIds[_style] = 0;
        }

        public event EventHandler Updated;

        /// <summary>Thread‑safe. Enqueues raw text; the UI thread parses it.</summary>
        public void Write(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            _pending.Enqueue(text);
            // Whichever writer flips the flag from 0 to 1 posts the drain; later writers see 1 and
            // only enqueue.
            if (Interlocked.Exchange(ref _drainQueued, 1) == 0)
                Dispatcher.UIThread.Post(Drain, DispatcherPriority.Background);
        }

        public void WriteLine(string text, string color = "")
            => Write(FormatLine(text, color));

        public void WriteCommand(string command) => Write(FormatCommand(command));

        /// <summary>A complete line as the character sequence fed to the parser:
        /// the <see cref="FreshLine"/> marker first (so the line starts on a new
        /// row if the cursor is mid-row), then the colour, the text, a reset and
        /// a line feed.</summary>
        public static string FormatLine(string text, string color = "") =>
            $"{FreshLine}{Reset}{color}{text}{Reset}\n";

        public static string FormatCommand(string command) =>
            FormatLine("> " + command, CommandColor);

        /// <summary>Thread-safe; the reset itself runs on the UI thread.</summary>
        public void Clear()
        {
            // Pending text is discarded at once, but text enqueued after this and before Clear_UI
            // runs may still be drained onto the cleared grid.
            _pending.Clear();
            if (Dispatcher.UIThread.CheckAccess()) Clear_UI();
            else Dispatcher.UIThread.Post(Clear_UI);
        }

        public string GetText()
        {
            var sb = new StringBuilder();
            foreach (var line in Lines) sb.AppendLine(line.ToString());
            return sb.ToString();
        }

        private void Clear_UI()
        {
            Lines.Clear();
            _dirty.Clear();
            _row = _col = 0;
            // Resetting the parser state drops any half-read escape sequence so it cannot swallow
            // the first text after the clear.
            _state = ParseState.Text;
            SetStyle(new TerminalStyle(DefaultForeground, false, false));
            Updated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Rows touched since the last drain; each raises
        /// <see cref="TerminalLine.Changed"/> once per drain, however often it
        /// was rewritten.</summary>
        private readonly HashSet<TerminalLine> _dirty = new();

        /// <summary>Marker placed at the start of a FormatLine sequence: if the
        /// cursor is past column 0 it moves to the next row, otherwise it does
        /// nothing. It is never stored in the buffer.</summary>
        private const char FreshLine = '\uE000';

        private void Drain()
        {
            // The flag is reset before draining, so a Write racing with the loop either has its
            // text drained here or posts a fresh drain; nothing is left stranded.
            Interlocked.Exchange(ref _drainQueued, 0);
            while (_pending.TryDequeue(out var text))
            {
                foreach (var c in text) Feed(c);
            }

            Trim();

            // Each touched row is invalidated once per drain however many characters landed in it.
            foreach (var line in _dirty) line.RaiseChanged();
            _dirty.Clear();
            Updated?.Invoke(this, EventArgs.Empty);
        }

        private void Trim()
        {
            // Example: at 5001 rows, 501 are dropped, leaving 4500, so the next trim happens only
            // after 500 more rows.
            if (Lines.Count <= MaxLines) return;
            // Drop a chunk rather than one row per overflow, so trimming
            // doesn't happen on every new row.
            int drop = Lines.Count - MaxLines + 500;
            for (int i = 0; i < drop; i++) Lines.RemoveAt(0);
            // The cursor row is shifted with the removed rows so it keeps pointing at the same
            // line.
            _row = Math.Max(0, _row - drop);
        }

        private TerminalLine CurrentLine()
        {
            while (Lines.Count <= _row) Lines.Add(new TerminalLine(this));
            return Lines[_row];
        }

        /// <summary>The escape parser: text, control characters, CSI sequences
        /// and OSC strings. Unsupported sequences are consumed and dropped.</summary>
        private enum ParseState { Text, Escape, Csi, Osc, OscEscape }
        private ParseState _state = ParseState.Text;
        private readonly StringBuilder _csi = new();

        private void Feed(char c)
        {
            switch (_state)
            {
                case ParseState.Escape:
                    // The CSI buffer is cleared on every escape so parameters never leak from a
                    // previous sequence.
                    _state = c switch
                    {
                        '[' => ParseState.Csi,
                        ']' => ParseState.Osc,
                        _ => ParseState.Text // other escape sequences are dropped
                    };
                    _csi.Clear();
                    return;
                case ParseState.Csi:
                    // A final byte in the range '@' to '~' ends a CSI sequence; everything before
                    // it, including '?' and ';', is parameter text.
                    if (c is >= '@' and <= '~')
                    {
                        ApplyCsi(c, _csi.ToString());
                        _state = ParseState.Text;
                    }
                    else _csi.Append(c);
                    return;
                case ParseState.Osc:
                    // Window titles etc.; terminated by BEL or ESC \.
                    if (c == '\u0007') _state = ParseState.Text;
                    else if (c == '\u001b') _state = ParseState.OscEscape;
                    return;
                case ParseState.OscEscape:
                    _state = c == '\\' ? ParseState.Text : ParseState.Osc;
                    return;
            }

            switch (c)
            {
                case '\u001b':
                    _state = ParseState.Escape;
                    return;
                case '\r':
                    _col = 0;
                    return;
                case '\n':
                    // Make sure the finished row exists, then move to the next
                    // row and create it as well.
                    CurrentLine();
                    _row++;
                    _col = 0;
                    CurrentLine();
                    return;
                case FreshLine:
                    // FreshLine only breaks when the cursor is mid-row, so a formatted line never
                    // leaves an extra blank row after normal output.
                    if (_col > 0) { _row++; _col = 0; }
                    return;
                case '\b':
                    _col = Math.Max(0, _col - 1);
                    return;
                case '\t':
                    // Tabs jump to the next multiple of 8, e.g. from column 3 or 0 to 8, and from
                    // 8 to 16.
                    _col = ((_col / 8) + 1) * 8;
                    return;
                default:
                    // Other control characters and DEL are dropped rather than stored.
                    if (c < ' ' || c == 0x7f) return;
                    var line = CurrentLine();
                    line.Put(_col++, c, _styleId);
                    _dirty.Add(line);
                    return;
            }
        }

        private void ApplyCsi(char final, string args)
        {
            // A leading '?' for private modes is stripped; an empty argument list parses as one
            // empty field, so N returns its default.
            var p = args.TrimStart('?').Split(';');
            int N(int i, int def) => i < p.Length && int.TryParse(p[i], out int v) ? v : def;

            switch (final)
            {
                case 'm':
                    ApplySgr(p);
                    return;
                case 'K': // erase in line
                    {
                        int mode = N(0, 0);
                        var line = CurrentLine();
                        // Mode 1 (erase to the cursor) is not handled, leaving the row unchanged.
                        if (mode == 0) line.EraseFrom(_col);
                        else if (mode == 2) line.EraseFrom(0);
                        _dirty.Add(line);
                    }
                    return;
                // A count of 0 is treated as 1, as terminals do; upward moves stop at row 0, but
                // down and right moves are unbounded.
                case 'A': _row = Math.Max(0, _row - Math.Max(1, N(0, 1))); return;
                case 'B': _row += Math.Max(1, N(0, 1)); return;
                case 'C': _col += Math.Max(1, N(0, 1)); return;
                case 'D': _col = Math.Max(0, _col - Math.Max(1, N(0, 1))); return;
                // Columns are 1-based in the sequence, so ESC[5G puts the cursor at index 4.
                case 'G': _col = Math.Max(0, N(0, 1) - 1); return; // cursor to column
                default: return; // other sequences are ignored
            }
        }

        private void ApplySgr(string[] p)
        {
            var style = _style;
            for (int i = 0; i < p.Length; i++)
            {
                // An empty or unparsable parameter counts as 0, so "ESC[m" resets the pen.
                int code = int.TryParse(p[i], out int v) ? v : 0;
                switch (code)
                {
                    case 0: style = new TerminalStyle(DefaultForeground, false, false); break;
                    case 1: style = style with { Bold = true }; break;
                    case 2: style = style with { Dim = true }; break;
                    case 22: style = style with { Bold = false, Dim = false }; break;
                    // Bold with a normal colour picks the bright variant, e.g. 1;31 gives palette
                    // entry 9; the order matters, since 31;1 stays entry 1.
                    case >= 30 and <= 37: style = style with { Foreground = Palette[code - 30 + (style.Bold ? 8 : 0)] }; break;
                    case >= 90 and <= 97: style = style with { Foreground = Palette[code - 90 + 8] }; break;
                    case 39: style = style with { Foreground = DefaultForeground }; break;
                    case 38: // 38;5;n (xterm 256) or 38;2;r;g;b
                    case 48:
                        if (i + 1 < p.Length && p[i + 1] == "5" && i + 2 < p.Length)
                        {
                            if (code == 38 && int.TryParse(p[i + 2], out int n))
                                style = style with { Foreground = Xterm256(n) };
                            // Extended colour parameters are skipped even for backgrounds, so
                            // their numbers are not misread as separate SGR codes.
                            i += 2;
                        }
                        else if (i + 1 < p.Length && p[i + 1] == "2" && i + 4 < p.Length)
                        {
                            // 24-bit: 38;2;r;g;b sets the foreground; backgrounds
                            // are skipped.
                            if (code == 38
                                && byte.TryParse(p[i + 2], out var r)
                                && byte.TryParse(p[i + 3], out var g)
                                && byte.TryParse(p[i + 4], out var b))
                                style = style with { Foreground = Color.FromRgb(r, g, b) };
                            i += 4;
                        }
                        break;
                }
            }
            SetStyle(style);
        }

        private void SetStyle(TerminalStyle style)
        {
            _style = style;
            // Style ids are stored per character (TerminalLine.StyleIds) and are
            // one byte wide; once 255 styles exist, further new styles fall back
            // to the default pen.
            if (!_styleIds.TryGetValue(style, out var id))
            {
                // Ids must fit in a byte, so once 255 styles exist, further new styles fall back
                // to the default pen's id.
                if (Styles.Count >= 255)
                    id = 0;
                else
                {
                    id = (byte)Styles.Count;
                    Styles.Add(style);
                    _styleIds[style] = id;
                }
            }
            _styleId = id;
        }

        private static Color Xterm256(int n)
        {
            // Cube levels are 0, 95, 135, 175, 215, 255; e.g. n = 196 gives (5,0,0), which is
            // 255,0,0.
            byte L(int v) => (byte)(v == 0 ? 0 : 55 + v * 40);
            // Negative indices are clamped to palette entry 0.
            if (n < 16) return Palette[Math.Max(0, n)];
            if (n < 232) { n -= 16; return Color.FromRgb(L(n / 36), L((n / 6) % 6), L(n % 6)); }
            // Greys run 8, 18 … 238 for 232 to 255; larger n is capped at 255.
            byte grey = (byte)Math.Min(255, 8 + (n - 232) * 10);
            return Color.FromRgb(grey, grey, grey);
        }

        // 16-colour palette.
        private static readonly Color[] Palette =
        {
            Color.Parse("#0C0C0C"), Color.Parse("#C50F1F"), Color.Parse("#13A10E"), Color.Parse("#C19C00"),
            Color.Parse("#0037DA"), Color.Parse("#881798"), Color.Parse("#3A96DD"), Color.Parse("#CCCCCC"),
            Color.Parse("#767676"), Color.Parse("#E74856"), Color.Parse("#16C60C"), Color.Parse("#F9F1A5"),
            Color.Parse("#3B78FF"), Color.Parse("#B4009E"), Color.Parse("#61D6D6"), Color.Parse("#F2F2F2")
        };

        /// <summary>The default pen colour.</summary>
        public static readonly Color DefaultForeground = Palette[7];
        /// <summary>The terminal background colour.</summary>
        public static readonly Color Background = Palette[0];
    }
}
