/*
 * Mirrors the entries of an ILogSource into the associated TextBlock as coloured lines. On attach
 * it unsubscribes any previously attached source, replays the new source's existing entries and
 * then subscribes to OnLog; on detach it unsubscribes and clears the text. Every entry goes
 * through AddLogEntry, which posts the change to the UI thread and keeps only the newest 25 lines.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using RalteRex.Gui.Logging;
using NLog;

namespace RalteRex.Gui.Behaviors
{
    internal class LoggableTextBlockBehavior : Behavior<TextBlock>
    {
        public static readonly StyledProperty<ILogSource?> LogSourceProperty = AvaloniaProperty.Register<LiveVideoMouseOverBehavior, ILogSource?>(nameof(LogSource));

        public ILogSource? LogSource
        {
            get => GetValue(LogSourceProperty);
            set => SetValue(LogSourceProperty, value);
        }

        /// <summary>
        /// The subscribed source is kept apart from LogSource, so the same instance is unsubscribed
        /// even if the property changes in between.
        /// </summary>
        private ILogSource? _attachedLogSource;

        protected override void OnAttachedToVisualTree()
        {
            if (_attachedLogSource is not null)
            {
                _attachedLogSource.OnLog -= OnLog;
            }

            _attachedLogSource = LogSource;

            if (_attachedLogSource is not null)
            {
                // Existing entries are replayed first, so the history appears in order before new
                // entries are appended.
                AddExistingLogEntries(_attachedLogSource);

                _attachedLogSource.OnLog += OnLog;
            }

            base.OnAttachedToVisualTree();
        }

        private void OnLog(object? sender, LogEventInfo e)
        {
            AddLogEntry(e);
        }

        private void AddExistingLogEntries(ILogSource logSource)
        {
            foreach (var logEntry in logSource.LogEntries)
            {
                AddLogEntry(logEntry);
            }
        }

        private void AddLogEntry(LogEventInfo logEntry)
        {
            var textBlock = AssociatedObject;
            if (textBlock is null)
            {
                return;
            }

            // The text is built on the calling thread; only the inline changes and the scroll are
            // posted to the UI thread.
            var logLine = $"[{logEntry.Level}] {logEntry.Message}";

            Dispatcher.UIThread.Post(() =>
            {
                var inlines = textBlock.Inlines;
                if (inlines is not null)
                {
                    inlines.Add(new Run { Text = logLine + Environment.NewLine, Foreground = logEntry.Level.ToBrush() });

                    // Each entry adds exactly one Run, so removing the first one once the count
                    // passes 25 keeps the newest 25 lines.
                    if (inlines.Count > 25)
                    {
                        inlines.RemoveAt(0);
                    }
                }

                // Scrolls the enclosing ScrollViewer, if there is one, so the newest line is
                // visible.
                var parentScrollViewer = textBlock.GetLogicalParent<ScrollViewer>();
                parentScrollViewer?.ScrollToEnd();

            });
        }

        protected override void OnDetachedFromVisualTree()
        {
            if (_attachedLogSource is not null)
            {
                _attachedLogSource.OnLog -= OnLog;
                AssociatedObject?.Inlines?.Clear();
            }

            base.OnDetachedFromVisualTree();
        }
    }
}
