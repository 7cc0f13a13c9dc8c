/*
 * Shows a terminal buffer's lines in a list under a title and keeps the view pinned to the newest
 * output while Follow is checked. Setting Buffer moves the Updated subscription to the new buffer,
 * points the list at its lines, turns Follow on and queues a scroll to the end; each later update
 * queues another scroll while Follow is checked. The scroll viewer is looked up inside the list on
 * first use, and its scroll events turn Follow off when the user scrolls away and back on near the
 * end. Copy, by button or Ctrl+C, puts the selected lines, or the whole buffer, on the clipboard.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace RalteRex.Gui.Training.Terminal
{
    public partial class TerminalView : UserControl
    {
        public static readonly StyledProperty<TerminalBuffer> BufferProperty =
            AvaloniaProperty.Register<TerminalView, TerminalBuffer>(nameof(Buffer));

        public static readonly StyledProperty<string> TitleProperty =
            AvaloniaProperty.Register<TerminalView, string>(nameof(Title));

        /// <summary>
        /// The buffer whose Updated event holds OnUpdated, kept so the handler can be taken off the
        /// old buffer when Buffer changes.
        /// </summary>
        private TerminalBuffer _subscribed;
        private ScrollViewer _scroll;
        /// <summary>
        /// Set while a scroll is posted but has not yet run, so repeated requests in between cost
        /// one scroll.
        /// </summary>
        private bool _scrollQueued;
        /// <summary>
        /// True only while this code moves the offset itself, so OnScrollChanged does not treat
        /// that move as the user scrolling.
        /// </summary>
        private bool _autoScrolling;

        public TerminalView()
        {
            InitializeComponent();
            // Checking Follow snaps to the bottom straight away rather than waiting for new output
            FollowButton.IsCheckedChanged += (_, _) =>
            {
                if (FollowButton.IsChecked == true) QueueScrollToEnd();
            };
        }

        public TerminalBuffer Buffer
        {
            get => GetValue(BufferProperty);
            set => SetValue(BufferProperty, value);
        }

        public string Title
        {
            get => GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == BufferProperty)
            {
                // Without this the old buffer would keep queuing scrolls here and keep a reference
                // to this view.
                if (_subscribed != null) _subscribed.Updated -= OnUpdated;
                _subscribed = Buffer;
                LinesList.ItemsSource = Buffer?.Lines;
                if (_subscribed != null) _subscribed.Updated += OnUpdated;
                FollowButton.IsChecked = true;
                QueueScrollToEnd();
            }
            else if (change.Property == TitleProperty)
            {
                TitleText.Text = Title;
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            if (_scroll != null)
            {
                _scroll.ScrollChanged -= OnScrollChanged;
                // Cleared so the Scroll getter looks the viewer up and subscribes again if the
                // view is attached once more.
                _scroll = null;
            }
        }

        private ScrollViewer Scroll
        {
            get
            {
                if (_scroll == null)
                {
                    // Before the list's template is applied this finds nothing; null is not
                    // cached, so the next access tries again.
                    _scroll = LinesList.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
                    if (_scroll != null) _scroll.ScrollChanged += OnScrollChanged;
                }
                return _scroll;
            }
        }

        private void OnUpdated(object sender, System.EventArgs e)
        {
            if (FollowButton.IsChecked == true) QueueScrollToEnd();
        }

        // Scrolled once after the next layout pass, so a burst of output or a big buffer
        // costs one scroll rather than one per line
        private void QueueScrollToEnd()
        {
            if (_scrollQueued) return;
            _scrollQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                _scrollQueued = false;
                var scroll = Scroll;
                if (scroll == null) return;

                _autoScrolling = true;
                // With an extent of 1000 and a viewport of 300 the offset becomes 700; with
                // content of 200 in a viewport of 300 the result would be -100, so Max holds it at
                // 0.
                scroll.Offset = new Vector(scroll.Offset.X,
                    System.Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height));
                _autoScrolling = false;
            }, DispatcherPriority.Loaded);
        }

        // Scrolling away by hand turns following off rather than snapping back down
        // on the next line; scrolling back to the end turns it on again
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Events with no vertical movement, such as growth of the extent or horizontal
            // scrolling, leave Follow as it is.
            if (_autoScrolling || _scroll == null || e.OffsetDelta.Y == 0) return;

            // Anything within one and a half line heights of the bottom counts as the end; with a
            // line height of 16, an extent of 1000 and a viewport of 300, that means an offset of
            // 676 or more.
            var atEnd = _scroll.Offset.Y >= _scroll.Extent.Height - _scroll.Viewport.Height - (TerminalLineView.Cell.Item2 * 1.5);
            if (FollowButton.IsChecked != atEnd) FollowButton.IsChecked = atEnd;
        }

        private async void OnCopyClick(object sender, RoutedEventArgs e) => await CopyAsync();

        private async void OnListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Marked before the await, since the event has finished routing by the time the
                // copy completes.
                e.Handled = true;
                await CopyAsync();
            }
            else if (e.Key == Key.A && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                e.Handled = true;
                LinesList.SelectAll();
            }
        }

        private async Task CopyAsync()
        {
            var buffer = Buffer;
            if (buffer == null) return;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null) return;

            // A set makes each Contains check cheap, and filtering buffer.Lines keeps the copied
            // lines in buffer order rather than selection order.
            var selected = LinesList.SelectedItems?.OfType<TerminalLine>().ToHashSet() ?? new System.Collections.Generic.HashSet<TerminalLine>();
            var text = selected.Count > 0
                ? string.Join(System.Environment.NewLine, buffer.Lines.Where(selected.Contains).Select(l => l.ToString()))
                : buffer.GetText();
            await clipboard.SetTextAsync(text);
        }
    }
}
