/*
 * Renders a small subset of Markdown into a TextBlock's inlines whenever the attached Text
 * property changes, and makes the links in it clickable. Apply splits the text into lines,
 * AppendLine turns each line into runs, and a running character offset records where each link's
 * text sits in the rendered text. These offsets are kept on the TextBlock through the Links
 * property. OnPointerPressed hit-tests a press against them and passes the matching URL to
 * OpenUrl, which only opens absolute http or https addresses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using NLog;

namespace RalteRex.Gui.Behaviors;

public static class MarkdownText
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public static readonly AttachedProperty<string> TextProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, string>(
            "Text",
            typeof(MarkdownText));

    private static readonly AttachedProperty<List<LinkSpan>> LinksProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, List<LinkSpan>>(
            "Links",
            typeof(MarkdownText));

    /// <summary>
    /// Guards against adding the pointer handler more than once when the text changes repeatedly on
    /// the same TextBlock.
    /// </summary>
    private static readonly AttachedProperty<bool> ClickHandlerAttachedProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>(
            "ClickHandlerAttached",
            typeof(MarkdownText));

    /// <summary>
    /// Alternatives are tried left to right at each position, so "**x**" is taken as bold before
    /// the single-star italic can match. No token spans a newline or nests, and unpaired markers
    /// stay as literal text.
    /// </summary>
    private static readonly Regex InlineTokenRegex = new(
        @"\[(?<lt>[^\]\n]+)\]\((?<lu>[^)\n]+)\)|\*\*(?<b>[^*\n]+)\*\*|`(?<c>[^`\n]+)`|\*(?<i>[^*\n]+)\*|_(?<i2>[^_\n]+)_",
        RegexOptions.Compiled);

    static MarkdownText()
    {
        TextProperty.Changed.AddClassHandler<TextBlock>((textBlock, e) => Apply(textBlock, e.NewValue as string));
    }

    public static void SetText(TextBlock element, string value)
    {
        element.SetValue(TextProperty, value);
    }

    public static string GetText(TextBlock element)
    {
        return element.GetValue(TextProperty);
    }

    private static void Apply(TextBlock textBlock, string? markdown)
    {
        // Old inlines are cleared so that each new value replaces the previous rendering.
        textBlock.Inlines ??= new InlineCollection();
        textBlock.Inlines.Clear();

        var links = new List<LinkSpan>();
        var charIndex = 0;
        if (!string.IsNullOrEmpty(markdown))
        {
            var lines = markdown.Replace("\r\n", "\n").Split('\n');
            for (var lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                AppendLine(textBlock.Inlines, lines[lineIndex], links, ref charIndex);
                if (lineIndex < lines.Length - 1)
                {
                    textBlock.Inlines.Add(new LineBreak());
                    // The line break counts as one character so that later link offsets stay in
                    // step with the positions that hit testing reports.
                    charIndex++;
                }
            }
        }

        // An empty list is stored even when there are no links, so spans from earlier text cannot
        // be hit.
        textBlock.SetValue(LinksProperty, links);

        if (links.Count > 0)
        {
            textBlock.Cursor = new Cursor(StandardCursorType.Hand);
            if (!textBlock.GetValue(ClickHandlerAttachedProperty))
            {
                textBlock.SetValue(ClickHandlerAttachedProperty, true);
                // Once added, the handler stays for the life of the TextBlock and simply returns
                // early when the current text has no links. Tunnel routing with handledEventsToo
                // lets it see presses that other handlers have already marked handled.
                textBlock.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            }
        }
        else
        {
            textBlock.Cursor = Cursor.Default;
        }
    }

    private static void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not TextBlock textBlock)
        {
            return;
        }

        var links = textBlock.GetValue(LinksProperty);
        if (links is null || links.Count == 0)
        {
            return;
        }

        var point = e.GetPosition(textBlock);
        var hit = textBlock.TextLayout.HitTestPoint(point);
        foreach (var link in links)
        {
            // A span covers the half-open range [Start, Start + Length), so the position just
            // after the link text does not open it.
            if (hit.TextPosition >= link.Start && hit.TextPosition < link.Start + link.Length)
            {
                OpenUrl(link.Url);
                e.Handled = true;
                break;
            }
        }
    }

    private static void OpenUrl(string url)
    {
        // Surrounding whitespace is trimmed before parsing. Relative URLs and any scheme other
        // than http or https are logged and dropped.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _logger.Warn("MarkdownText ignored link with unsupported target '{0}'", url);
            return;
        }

        try
        {
            _logger.Info("MarkdownText opening URL: {0}", url);
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failure to launch is logged and not rethrown.
            _logger.Warn(ex, "MarkdownText failed to open URL '{0}'", url);
        }
    }

    private static void AppendLine(InlineCollection inlines, string line, List<LinkSpan> links, ref int charIndex)
    {
        var trimmed = line.TrimStart();
        // Only the first two characters after leading whitespace are replaced. A line that is not
        // a bullet keeps its indentation.
        if (trimmed.StartsWith("- ") || trimmed.StartsWith("* "))
        {
            inlines.Add(new Run("• "));
            charIndex += 2;
            line = trimmed[2..];
        }

        var lastEnd = 0;
        foreach (Match match in InlineTokenRegex.Matches(line))
        {
            if (match.Index > lastEnd)
            {
                var plain = line[lastEnd..match.Index];
                inlines.Add(new Run(plain));
                charIndex += plain.Length;
            }

            if (match.Groups["lt"].Success)
            {
                var text = match.Groups["lt"].Value;
                inlines.Add(new Run(text)
                {
                    TextDecorations = TextDecorations.Underline,
                    Foreground = Brushes.CornflowerBlue,
                });
                links.Add(new LinkSpan(charIndex, text.Length, match.Groups["lu"].Value));
                charIndex += text.Length;
            }
            else if (match.Groups["b"].Success)
            {
                var text = match.Groups["b"].Value;
                inlines.Add(new Bold { Inlines = { new Run(text) } });
                charIndex += text.Length;
            }
            else if (match.Groups["c"].Success)
            {
                var text = match.Groups["c"].Value;
                inlines.Add(new Run(text) { FontFamily = new FontFamily("Consolas,Menlo,monospace") });
                charIndex += text.Length;
            }
            else if (match.Groups["i"].Success)
            {
                var text = match.Groups["i"].Value;
                inlines.Add(new Italic { Inlines = { new Run(text) } });
                charIndex += text.Length;
            }
            else if (match.Groups["i2"].Success)
            {
                var text = match.Groups["i2"].Value;
                inlines.Add(new Italic { Inlines = { new Run(text) } });
                charIndex += text.Length;
            }

            lastEnd = match.Index + match.Length;
        }

        if (lastEnd < line.Length)
        {
            var remaining = line[lastEnd..];
            inlines.Add(new Run(remaining));
            charIndex += remaining.Length;
        }
    }

    /// <summary>
    /// Start and Length are in rendered characters, counted across all lines of the TextBlock.
    /// </summary>
    private sealed record LinkSpan(int Start, int Length, string Url);
}
