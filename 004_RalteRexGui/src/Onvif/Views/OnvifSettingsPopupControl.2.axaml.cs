/*
 * Builds the camera settings popup's visual tree in code and binds each panel, field and button to
 * the data context's properties and commands. The drag handle and resize grip send pointer events
 * to the DragHandle_ and ResizeGrip_ handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;

using CommunityToolkit.Mvvm.DependencyInjection;

using RalteRex.Common.Controls;
using RalteRex.Gui.Common;
using RalteRex.Gui.Controls;
using RalteRex.Gui.Onvif.ViewModels;

namespace RalteRex.Gui.Onvif.Views;

/// <summary>
/// Floating draggable, resizable window with camera settings read from the camera's own ONVIF
/// services: sign-in, the clock, audio, image settings and the video stream encoders.
/// Reboot, audio changes and encoder writes each ask for confirmation before they
/// reconfigure the camera.
/// </summary>
public partial class OnvifSettingsPopupControl : FloatingPopupControl
{
    public OnvifSettingsPopupControl()
    {
        InitializeComponent(); 
    }

    /// <summary>
    /// The "!!X.Length" bindings show a text block only when that string is not empty. The name
    /// scope is attached to this control and completed last, after both named borders have been
    /// registered in it.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();
        var whiteBrush = Application.Current?.FindResource("WhiteBrush") as IBrush;

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Visual.OpacityProperty, 0.85),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("hint"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.65),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section"))
        {
            Setters =
            {
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 12, 0, 4)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("warning"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFE8A33D)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });
        Styles.Add(new Style(x => Selectors.Or(new[]
        {
            x.OfType<TextBlock>().Class("error"),
            x.OfType<SelectableTextBlock>().Class("error"),
        }))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFF6B6B)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            },
        });

        var dragHandle = new Border
        {
            Name = "DragHandle",
            [Grid.RowProperty] = 0,
            Height = 30,
            Background = new ImmutableSolidColorBrush(0x35FFFFFF),
            CornerRadius = new CornerRadius(6, 6, 0, 0),
            Cursor = new Cursor(StandardCursorType.SizeAll),
            Child = new Grid
            {
                Margin = new Thickness(8, 0, 8, 0),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new Icon
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 14,
                        Foreground = new ImmutableSolidColorBrush(0xFF7FD4FF),
                        Value = "fa-solid fa-sliders",
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(6, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = whiteBrush,
                        Text = "Camera settings (ONVIF)",
                    },
                    new Button
                    {
                        [Grid.ColumnProperty] = 2,
                        Width = 22,
                        Height = 22,
                        Classes = { "iconButton" },
                        [!Button.CommandProperty] = new Binding("CloseCommand"),
                        [ToolTip.TipProperty] = "Close",
                        Content = new Icon
                        {
                            FontSize = 14,
                            Foreground = whiteBrush,
                            Value = "fa-solid fa-xmark",
                        },
                    },
                },
            },
        };
        dragHandle.PointerMoved += DragHandle_PointerMoved;
        dragHandle.PointerPressed += DragHandle_PointerPressed;
        dragHandle.PointerReleased += DragHandle_PointerReleased;
        nameScope.Register("DragHandle", dragHandle);

        var credentials = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*"),
            [!Visual.IsVisibleProperty] = new Binding("!IsConnected"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 4,
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = "Username" },
                new TextBox
                {
                    [Grid.ColumnProperty] = 1,
                    [!TextBox.TextProperty] = new Binding("Username"),
                },
                new TextBlock { [Grid.RowProperty] = 1, Classes = { "label" }, Text = "Password" },
                new TextBox
                {
                    [Grid.RowProperty] = 1,
                    [Grid.ColumnProperty] = 1,
                    PasswordChar = '•',
                    [!TextBox.TextProperty] = new Binding("Password"),
                },
                new Button
                {
                    [Grid.RowProperty] = 2,
                    [Grid.ColumnProperty] = 1,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    [!Button.CommandProperty] = new Binding("ConnectCommand"),
                    Content = "Connect",
                    [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                },
            },
        };

        var status = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
            Children =
            {
                new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Classes = { "hint" },
                    [!TextBlock.TextProperty] = new Binding("StatusText"),
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    [!Button.CommandProperty] = new Binding("RequestRebootCommand"),
                    Content = "Reboot…",
                    [!InputElement.IsEnabledProperty] = new Binding("CanWrite"),
                    [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
                    [ToolTip.TipProperty] = "Restart the camera",
                },
            },
        };

        var rebootConfirm = new Border
        {
            Padding = new Thickness(8),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE8A33D),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            [!Visual.IsVisibleProperty] = new Binding("IsRebootConfirmVisible"),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new TextBlock { FontWeight = FontWeight.SemiBold, Text = "Reboot this camera?" },
                    new TextBlock
                    {
                        Text = "Its stream - and recording - stop for about a minute while it restarts. RalteRex reconnects on its own.",
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("CancelRebootCommand"),
                                Content = "Cancel",
                            },
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("RebootCommand"),
                                Content = "Reboot",
                            },
                        },
                    },
                },
            },
        };

        var clock = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
            Spacing = 4,
            Children =
            {
                new TextBlock { Classes = { "section" }, Text = "Clock" },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ClockText"),
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Classes = { "warning" },
                    [!Visual.IsVisibleProperty] = new Binding("IsClockOffset"),
                    Text = "Recordings and events use this PC's clock, but the time burnt into the picture comes from the camera - they will disagree.",
                },
                new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    [!Button.CommandProperty] = new Binding("SyncClockCommand"),
                    Content = "Set to this PC's time",
                    [!InputElement.IsEnabledProperty] = new Binding("CanWrite"),
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 6,
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "NTP server" },
                        new TextBox
                        {
                            [Grid.ColumnProperty] = 1,
                            [!TextBox.TextProperty] = new Binding("NtpServer"),
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            [!Button.CommandProperty] = new Binding("UseNtpCommand"),
                            Content = "Use NTP",
                            [!InputElement.IsEnabledProperty] = new Binding("CanWrite"),
                        },
                    },
                },
            },
        };

        var audio = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("HasAudio"),
            Spacing = 4,
            Children =
            {
                new TextBlock { Classes = { "section" }, Text = "Audio" },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 6,
                    Children =
                    {
                        new TextBlock
                        {
                            VerticalAlignment = VerticalAlignment.Center,
                            [!TextBlock.TextProperty] = new Binding("AudioText"),
                            TextWrapping = TextWrapping.Wrap,
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            [!Button.CommandProperty] = new Binding("RequestAudioChangeCommand"),
                            [!ContentControl.ContentProperty] = new Binding("AudioActionText"),
                            [!InputElement.IsEnabledProperty] = new Binding("CanWrite"),
                            [!Visual.IsVisibleProperty] = new Binding("CanChangeAudio"),
                        },
                    },
                },
                new TextBlock
                {
                    Classes = { "hint" },
                    [!Visual.IsVisibleProperty] = new Binding("!!AudioHint.Length"),
                    [!TextBlock.TextProperty] = new Binding("AudioHint"),
                },
                new Border
                {
                    Padding = new Thickness(8),
                    BorderBrush = new ImmutableSolidColorBrush(0xFFE8A33D),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    [!Visual.IsVisibleProperty] = new Binding("IsAudioConfirmVisible"),
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("AudioConfirmText"),
                                TextWrapping = TextWrapping.Wrap,
                            },
                            new StackPanel
                            {
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new Button
                                    {
                                        [!Button.CommandProperty] = new Binding("CancelAudioChangeCommand"),
                                        Content = "Cancel",
                                    },
                                    new Button
                                    {
                                        [!Button.CommandProperty] = new Binding("ChangeAudioCommand"),
                                        [!ContentControl.ContentProperty] = new Binding("AudioActionText"),
                                    },
                                },
                            },
                        },
                    },
                },
            },
        };

        var image = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
            Spacing = 4,
            Children =
            {
                new TextBlock { Classes = { "section" }, Text = "Image" },
                new TextBlock
                {
                    Classes = { "hint" },
                    [!TextBlock.TextProperty] = new Binding("ImagingStatus"),
                },
                new ContentControl
                {
                    [!ContentControl.ContentProperty] = new Binding("Imaging"),
                    [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                    ContentTemplate = new FuncDataTemplate<OnvifImagingViewModel>((_, _) => BuildImagingEditor()),
                },
            },
        };

        var streams = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("IsConnected"),
            Spacing = 4,
            Children =
            {
                new TextBlock { Classes = { "section" }, Text = "Video streams" },
                new TextBlock
                {
                    Classes = { "hint" },
                    [!Visual.IsVisibleProperty] = new Binding("!!StreamsHint.Length"),
                    [!TextBlock.TextProperty] = new Binding("StreamsHint"),
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 6,
                    [!Visual.IsVisibleProperty] = new Binding("HasEncoders"),
                    Children =
                    {
                        new TextBlock { Classes = { "label" }, Text = "Stream" },
                        new ComboBox
                        {
                            [Grid.ColumnProperty] = 1,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            [!InputElement.IsEnabledProperty] = new Binding("CanWrite"),
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Encoders"),
                            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedEncoder"),
                            ItemTemplate = new FuncDataTemplate<OnvifEncoderViewModel>((_, _) => BuildEncoderItem()),
                        },
                    },
                },
                new ContentControl
                {
                    [!ContentControl.ContentProperty] = new Binding("SelectedEncoder"),
                    [!InputElement.IsEnabledProperty] = new Binding("CanWrite"),
                    ContentTemplate = new FuncDataTemplate<OnvifEncoderViewModel>((_, _) => BuildEncoderEditor()),
                },
            },
        };

        var applyConfirm = new Border
        {
            Padding = new Thickness(8),
            BorderBrush = new ImmutableSolidColorBrush(0xFFE8A33D),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            [!Visual.IsVisibleProperty] = new Binding("IsApplyConfirmVisible"),
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { FontWeight = FontWeight.SemiBold, Text = "Write these settings to the camera?" },
                    new SelectableTextBlock
                    {
                        FontFamily = new FontFamily("Consolas,Menlo,monospace"),
                        FontSize = 11,
                        Foreground = new ImmutableSolidColorBrush(0xFFF3F3F3),
                        [!TextBlock.TextProperty] = new Binding("PendingChangesText"),
                        TextWrapping = TextWrapping.Wrap,
                    },
                    new StackPanel
                    {
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("CancelApplyCommand"),
                                Content = "Back",
                            },
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("ApplyCommand"),
                                Content = "Write to camera",
                            },
                        },
                    },
                },
            },
        };

        var body = new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(10, 6, 10, 4),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 4,
                Children = { credentials, status, rebootConfirm, clock, audio, image, streams, applyConfirm },
            },
        };

        var footer = new StackPanel
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(10, 0, 10, 10),
            Spacing = 4,
            Children =
            {
                new TextBlock
                {
                    Classes = { "hint" },
                    [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
                    [!TextBlock.TextProperty] = new Binding("BusyText"),
                },
                new SelectableTextBlock
                {
                    Classes = { "error" },
                    [!Visual.IsVisibleProperty] = new Binding("!!ErrorText.Length"),
                    [!TextBlock.TextProperty] = new Binding("ErrorText"),
                },
                new SelectableTextBlock
                {
                    FontSize = 12,
                    Foreground = new ImmutableSolidColorBrush(0xFFF3F3F3),
                    [!Visual.IsVisibleProperty] = new Binding("!!ResultText.Length"),
                    [!TextBlock.TextProperty] = new Binding("ResultText"),
                    TextWrapping = TextWrapping.Wrap,
                },
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new Button
                        {
                            [!Button.CommandProperty] = new Binding("UndoCommand"),
                            Content = "Undo last change",
                            [!InputElement.IsEnabledProperty] = new Binding("!IsBusy"),
                            [!Visual.IsVisibleProperty] = new Binding("CanUndo"),
                        },
                        new Button
                        {
                            [!Button.CommandProperty] = new Binding("RequestApplyCommand"),
                            Content = "Apply…",
                            [!InputElement.IsEnabledProperty] = new Binding("CanWrite"),
                            [!Visual.IsVisibleProperty] = new Binding("HasEncoders"),
                        },
                    },
                },
            },
        };

        var resizeGrip = new Border
        {
            Name = "ResizeGrip",
            [Grid.RowProperty] = 2,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 2, 2),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            Cursor = new Cursor(StandardCursorType.TopLeftCorner),
            Child = new Icon
            {
                FontSize = 12,
                Foreground = new ImmutableSolidColorBrush(0xFFB0B0B0),
                RenderTransform = TransformOperations.Parse("rotate(45deg)"),
                Value = "fa-solid fa-grip-lines-vertical",
            },
        };
        resizeGrip.PointerMoved += ResizeGrip_PointerMoved;
        resizeGrip.PointerPressed += ResizeGrip_PointerPressed;
        resizeGrip.PointerReleased += ResizeGrip_PointerReleased;
        nameScope.Register("ResizeGrip", resizeGrip);

        Content = new Grid
        {
            [!Layoutable.WidthProperty] = new Binding("Width"),
            [!Layoutable.HeightProperty] = new Binding("Height"),
            Children =
            {
                new Border
                {
                    Background = new ImmutableSolidColorBrush(0xFF000000),
                    BorderBrush = new ImmutableSolidColorBrush(0x33FFFFFF),
                    BorderThickness = new Thickness(1),
                    BoxShadow = BoxShadows.Parse("0 2 8 0 #66000000"),
                    CornerRadius = new CornerRadius(6),
                    Opacity = 0.85,
                },
                new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Children = { dragHandle, body, footer, resizeGrip },
                },
            },
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
