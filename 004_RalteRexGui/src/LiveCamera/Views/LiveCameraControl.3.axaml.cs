/*
 * Builds, entirely in code, the visual tree of one camera tile: a root Grid that stacks the video,
 * status badges, overlays, editors, side panels, popups and a bottom control bar. Almost every
 * binding has no explicit source, so it resolves against whatever DataContext the returned grid
 * receives and inherits down the tree. Children are added to the root grid in drawing order, so
 * each later child paints over the earlier ones. A private name scope registers a few elements by
 * name. WidthAtLeast ties some secondary controls to the tile's own measured width, so they can
 * drop out on narrow tiles.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.Xaml.Interactivity;
using RalteRex.Common.Controls;
using RalteRex.Gui.Behaviors;
using RalteRex.Gui.Converters;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.Training.Views;

namespace RalteRex.Gui.LiveCamera.Views;

public partial class LiveCameraControl : UserControl
{
    /// <summary>
    /// Creates a fresh, independent tree on each call and keeps no state between calls. Each tile
    /// therefore gets its own NameScope, so the same element names can appear in many tiles without
    /// clashing.
    /// </summary>
    private static Control BuildCameraTile()
    {
        var nameScope = new NameScope();

        var mainGrid = new Grid
        {
            Name = "mainGrid",
            Background = Brushes.Transparent,
            ClipToBounds = true
        };
        // Attaching the scope to the root makes name lookups from inside this tile resolve to this
        // tile's elements. Each registered name must match the element's Name for that lookup to
        // succeed.
        NameScope.SetNameScope(mainGrid, nameScope);
        nameScope.Register("mainGrid", mainGrid);

        var mouseOverBehavior = new LiveVideoMouseOverBehavior();
        // The binding is two-way, so the behavior can both follow the DataContext's IsPanelVisible
        // and write a new value back to it.
        mouseOverBehavior.Bind(LiveVideoMouseOverBehavior.IsPanelVisibleProperty,
            new Binding("IsPanelVisible") { Mode = BindingMode.TwoWay });
        Interaction.GetBehaviors(mainGrid).Add(mouseOverBehavior);

        // Video
        var videoPanel = new VideoFitPanel();
        // Added first, so the video sits beneath every other layer of the tile.
        mainGrid.Children.Add(videoPanel);
        videoPanel.Bind(VideoFitPanel.AspectRatioProperty, new Binding("AspectRatio"));
        // The black background fills the panel's area behind the video content.
        videoPanel.Background = Brushes.Black;
        videoPanel.Bind(VideoFitPanel.ReferenceTileAspectRatioProperty, new Binding("ReferenceTileAspectRatio"));
        videoPanel.Bind(VideoFitPanel.FitModeProperty, new Binding("FitMode"));

        // Hit testing is off so the hosted video control does not take pointer input meant for the
        // tile.
        var videoHost = new ContentControl { IsHitTestVisible = false };
        videoPanel.Children.Add(videoHost);
        videoHost.Bind(ContentControl.ContentProperty, new Binding("VideoControl"));

        var detectionOverlay = new DetectionOverlayControl();
        videoPanel.Children.Add(detectionOverlay);
        // A Binding with no path passes the DataContext object itself as the overlay's
        // VideoSource, not one of its properties.
        detectionOverlay.Bind(DetectionOverlayControl.VideoSourceProperty, new Binding());

        var snapshotImage = new Image { IsHitTestVisible = false };
        videoPanel.Children.Add(snapshotImage);
        // The image is visible only while Snapshot is non-null. Being the last child of the video
        // panel, it then covers both the live video and the detection overlay.
        snapshotImage.Bind(Visual.IsVisibleProperty,
            new Binding("Snapshot") { Converter = ObjectConverters.IsNotNull });
        snapshotImage.Bind(Image.SourceProperty, new Binding("Snapshot"));
        snapshotImage.Stretch = Stretch.Uniform;

        // Top-left badges
        var topLeftBadges = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Orientation = Orientation.Horizontal
        };
        mainGrid.Children.Add(topLeftBadges);

        var titleBadge = new Border();
        topLeftBadges.Children.Add(titleBadge);
        titleBadge.Classes.Add("tileBadge");
        titleBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowTitle"));
        var titleText = new TextBlock();
        titleBadge.Child = titleText;
        // The title's MaxWidth follows the tile's measured width, taken from mainGrid rather than
        // the DataContext. A title wider than the tile is then cut with an ellipsis instead of
        // overflowing.
        titleText.Bind(Layoutable.MaxWidthProperty, new Binding("Bounds.Width") { Source = mainGrid });
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;

        var actionsBadge = new Border { Margin = new Thickness(0, 6, 6, 6) };
        topLeftBadges.Children.Add(actionsBadge);
        actionsBadge.Classes.Add("tileBadge");
        actionsBadge.Classes.Add("actions");
        // BindClass adds the style class while the bound value is true and removes it when false.
        // The "!" prefix negates the value, so "disabled" applies when ActionsEnabled is false.
        actionsBadge.BindClass("active", new Binding("IsActionActive"), null);
        actionsBadge.BindClass("disabled", new Binding("!ActionsEnabled"), null);
        actionsBadge.Bind(Visual.IsVisibleProperty, new Binding("ShowActionsBadge"));
        actionsBadge.Child = new Icon { FontSize = 11, Value = "fa-bolt" };

        var delayBadge = new Border { Margin = new Thickness(0, 6, 6, 6) };
        topLeftBadges.Children.Add(delayBadge);
        delayBadge.Classes.Add("tileBadge");
        delayBadge.Classes.Add("delay");
        delayBadge.BindClass("critical", new Binding("IsDelayCritical"), null);
        delayBadge.BindClass("high", new Binding("IsDelayHigh"), null);
        // Visibility depends on the length of DelayText, while the shown text comes from Delay.
        // The double negation turns the length into a bool: length 5 gives !5 = false, then true,
        // so the badge is visible; length 0 gives true, then false, so it is hidden.
        delayBadge.Bind(Visual.IsVisibleProperty, new Binding("!!DelayText.Length"));
        var delayText = new TextBlock();
        delayBadge.Child = delayText;
        delayText.Bind(TextBlock.TextProperty, new Binding("Delay"));

        // Top-right badges
        var topRightBadges = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Orientation = Orientation.Horizontal
        };
        mainGrid.Children.Add(topRightBadges);

        var remoteBadge = new Border { Margin = new Thickness(6, 6, 0, 6) };
        topRightBadges.Children.Add(remoteBadge);
        remoteBadge.Classes.Add("tileBadge");
        remoteBadge.Classes.Add("remote");
        // The badge shows whenever IsRemoteViewed is true. IsRemoteLive adds the "live" class and
        // reveals the LIVE label, so a viewed but not live tile shows only the phone icon.
        remoteBadge.BindClass("live", new Binding("IsRemoteLive"), null);
        remoteBadge.Bind(Visual.IsVisibleProperty, new Binding("IsRemoteViewed"));
        remoteBadge.Bind(ToolTip.TipProperty, new Binding("RemoteViewersTooltip"));
        var remoteContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        remoteBadge.Child = remoteContent;
        remoteContent.Children.Add(new Icon
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Value = "fa-mobile-screen-button"
        });
        var liveText = new TextBlock { FontWeight = FontWeight.SemiBold };
        remoteContent.Children.Add(liveText);
        liveText.Bind(Visual.IsVisibleProperty, new Binding("IsRemoteLive"));
        liveText.Text = "LIVE";

        var recordingBadge = new Border();
        topRightBadges.Children.Add(recordingBadge);
        recordingBadge.Classes.Add("tileBadge");
        recordingBadge.Bind(Visual.IsVisibleProperty, new Binding("IsRecording"));
        var recordingContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        recordingBadge.Child = recordingContent;
        var recordingDot = new Icon { VerticalAlignment = VerticalAlignment.Center, FontSize = 9 };
        recordingContent.Children.Add(recordingDot);
        // The foreground follows the "Red" resource through an observable, so it picks up the
        // value found once the icon is in the tree and tracks later changes to that resource.
        recordingDot.Bind(TemplatedControl.ForegroundProperty, recordingDot.GetResourceObservable("Red"));
        recordingDot.Value = "fa-circle";
        recordingContent.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, Text = "REC" });

        // No signal overlay
        var noSignalOverlay = new Border { Background = new ImmutableSolidColorBrush(0x88000000) };
        // The overlay is added after both badge stacks, so while IsNoSignal is true its
        // translucent layer covers the video and the badges.
        mainGrid.Children.Add(noSignalOverlay);
        noSignalOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsNoSignal"));
        var noSignalContent = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 10
        };
        noSignalOverlay.Child = noSignalContent;
        noSignalContent.Children.Add(new Icon
        {
            Width = 48,
            Height = 48,
            FontSize = 48,
            Foreground = new ImmutableSolidColorBrush(0xFFFF6B6B),
            Value = "fa-exclamation-triangle"
        });
        noSignalContent.Children.Add(new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            Text = "No Signal"
        });
        // MaxWidth 320 with wrapping keeps a long message to several centred lines instead of one
        // line as wide as the tile.
        var noSignalMessage = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 320,
            FontSize = 12,
            Foreground = new ImmutableSolidColorBrush(0xFFCCCCCC),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        noSignalContent.Children.Add(noSignalMessage);
        noSignalMessage.Bind(TextBlock.TextProperty, new Binding("NoSignalMessage"));

        // Warning pill
        var warningPill = new Border
        {
            Margin = new Thickness(0, 0, 0, 56),
            Padding = new Thickness(8, 3),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new ImmutableSolidColorBrush(0xFFCC2222),
            CornerRadius = new CornerRadius(10),
            IsHitTestVisible = false
        };
        mainGrid.Children.Add(warningPill);
        warningPill.Bind(Visual.IsVisibleProperty, new Binding("HasWarning"));
        warningPill.Opacity = 0.85;
        var warningContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        warningPill.Child = warningContent;
        warningContent.Children.Add(new Icon
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Foreground = Brushes.White,
            Value = "fa-exclamation-triangle"
        });
        var warningText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 11,
            Foreground = Brushes.White
        };
        warningContent.Children.Add(warningText);
        warningText.Bind(TextBlock.TextProperty, new Binding("WarningText"));

        // Editors over the video
        var editPanel = new VideoFitPanel();
        // A second VideoFitPanel with the same three bindings as the video panel gives the editors
        // the same layout as the video. It is added after the badges and overlays, so the editors
        // draw above them.
        mainGrid.Children.Add(editPanel);
        editPanel.Bind(VideoFitPanel.AspectRatioProperty, new Binding("AspectRatio"));
        editPanel.Bind(VideoFitPanel.FitModeProperty, new Binding("FitMode"));
        editPanel.Bind(VideoFitPanel.ReferenceTileAspectRatioProperty, new Binding("ReferenceTileAspectRatio"));

        var polygonEditHost = new ContentControl();
        editPanel.Children.Add(polygonEditHost);
        // The three editor hosts share one panel, and whichever content is non-null is shown. With
        // more than one set, later hosts draw over earlier ones.
        polygonEditHost.Bind(ContentControl.ContentProperty, new Binding("PolygonEdit"));

        var detectionAreaEditHost = new ContentControl();
        editPanel.Children.Add(detectionAreaEditHost);
        detectionAreaEditHost.Bind(ContentControl.ContentProperty, new Binding("DetectionAreaEdit"));

        var sizeEditHost = new ContentControl();
        editPanel.Children.Add(sizeEditHost);
        sizeEditHost.Bind(ContentControl.ContentProperty, new Binding("SizeEditRectangle"));

        // Side panels
        var statisticsHost = new ContentControl();
        // These hosts have no layout settings of their own here, so where and how they appear
        // depends on the content and its template.
        mainGrid.Children.Add(statisticsHost);
        statisticsHost.Bind(ContentControl.ContentProperty, new Binding("Statistics"));

        var logHost = new ContentControl();
        mainGrid.Children.Add(logHost);
        logHost.Bind(ContentControl.ContentProperty, new Binding("CameraLog"));

        // The right and bottom margins keep the chat clear of the tile edge and of the bottom bar,
        // and vertical stretch lets it use the remaining height.
        var pipelineChatHost = new ContentControl
        {
            Margin = new Thickness(0, 10, 10, 50),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        mainGrid.Children.Add(pipelineChatHost);
        pipelineChatHost.Bind(ContentControl.ContentProperty, new Binding("PipelineChat"));
        pipelineChatHost.Bind(Visual.IsVisibleProperty, new Binding("IsPipelineChatVisible"));

        // Popups
        var actionPopupCanvas = new Canvas();
        mainGrid.Children.Add(actionPopupCanvas);
        actionPopupCanvas.Bind(Visual.IsVisibleProperty, new Binding("IsActionPopupVisible"));
        actionPopupCanvas.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsActionPopupVisible"));
        var actionPopupHost = new ContentControl();
        actionPopupCanvas.Children.Add(actionPopupHost);
        actionPopupHost.Bind(Canvas.LeftProperty, new Binding("ActionPopupLeft"));
        actionPopupHost.Bind(Canvas.TopProperty, new Binding("ActionPopupTop"));
        actionPopupHost.Bind(ContentControl.ContentProperty, new Binding("ActionPopup"));

        // Same canvas pattern as the action popup, keyed on the detection-box-style flag and
        // coordinates.
        var boxStyleCanvas = new Canvas();
        mainGrid.Children.Add(boxStyleCanvas);
        boxStyleCanvas.Bind(Visual.IsVisibleProperty, new Binding("IsDetectionBoxStyleVisible"));
        boxStyleCanvas.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsDetectionBoxStyleVisible"));
        var boxStyleHost = new ContentControl();
        boxStyleCanvas.Children.Add(boxStyleHost);
        boxStyleHost.Bind(Canvas.LeftProperty, new Binding("DetectionBoxStyleLeft"));
        boxStyleHost.Bind(Canvas.TopProperty, new Binding("DetectionBoxStyleTop"));
        boxStyleHost.Bind(ContentControl.ContentProperty, new Binding("DetectionBoxStyle"));

        // Same canvas pattern again, for the ONVIF settings content.
        var onvifCanvas = new Canvas();
        mainGrid.Children.Add(onvifCanvas);
        onvifCanvas.Bind(Visual.IsVisibleProperty, new Binding("IsOnvifSettingsVisible"));
        onvifCanvas.Bind(InputElement.IsHitTestVisibleProperty, new Binding("IsOnvifSettingsVisible"));
        var onvifHost = new ContentControl();
        onvifCanvas.Children.Add(onvifHost);
        onvifHost.Bind(Canvas.LeftProperty, new Binding("OnvifSettingsLeft"));
        onvifHost.Bind(Canvas.TopProperty, new Binding("OnvifSettingsTop"));
        onvifHost.Bind(ContentControl.ContentProperty, new Binding("OnvifSettings"));

        // Bottom panel
        var bottomPanel = new Grid { Name = "bottomPanel" };
        mainGrid.Children.Add(bottomPanel);
        nameScope.Register("bottomPanel", bottomPanel);
        bottomPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        bottomPanel.VerticalAlignment = VerticalAlignment.Bottom;
        // IsMouseOver here is a path on the DataContext, not the grid's own pointer state, so the
        // "over" class follows whatever the view model reports.
        bottomPanel.BindClass("over", new Binding("IsMouseOver"), null);
        // Three columns: left buttons and right buttons take their natural width, and the star
        // column gives the statistics whatever width is left.
        bottomPanel.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

        var leftButtons = new StackPanel
        {
            Margin = new Thickness(6, 0, 0, 4),
            VerticalAlignment = VerticalAlignment.Bottom,
            Orientation = Orientation.Horizontal
        };
        Grid.SetColumn(leftButtons, 0);
        bottomPanel.Children.Add(leftButtons);

        var recordButton = new Button();
        leftButtons.Children.Add(recordButton);
        recordButton.Classes.Add("iconButton");
        recordButton.Bind(Button.CommandProperty, new Binding("ToggleRecordingCommand"));
        recordButton.Bind(Visual.IsVisibleProperty, new Binding("CanRecord"));
        // The converter parameter holds two tooltip texts separated by a bar, and the converter
        // picks one based on IsRecording.
        recordButton.Bind(ToolTip.TipProperty, new Binding("IsRecording")
        {
            Converter = BoolToStringConverter.Instance,
            ConverterParameter = "Stop recording|Record"
        });
        // Two icons share one grid cell with opposite visibility bindings, so exactly one shows: a
        // circle before recording, a square while recording.
        var recordIcons = new Grid();
        recordButton.Content = recordIcons;
        var startRecordIcon = new Icon();
        recordIcons.Children.Add(startRecordIcon);
        startRecordIcon.Bind(TemplatedControl.ForegroundProperty, startRecordIcon.GetResourceObservable("Red"));
        startRecordIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsRecording"));
        startRecordIcon.Value = "fa-circle";
        var stopRecordIcon = new Icon();
        recordIcons.Children.Add(stopRecordIcon);
        stopRecordIcon.Bind(TemplatedControl.ForegroundProperty, stopRecordIcon.GetResourceObservable("Red"));
        stopRecordIcon.Bind(Visual.IsVisibleProperty, new Binding("IsRecording"));
        stopRecordIcon.Value = "fa-square";

        var actionsButton = new Button { Name = "actionsButton" };
        leftButtons.Children.Add(actionsButton);
        nameScope.Register("actionsButton", actionsButton);
        actionsButton.Classes.Add("iconButton");
        actionsButton.Bind(Button.CommandProperty, new Binding("ActionsCommand"));
        // StringFormat wraps the bound name, so an ActionsName of "Alarm" produces the tooltip
        // "Camera actions: Alarm".
        actionsButton.Bind(ToolTip.TipProperty, new Binding("ActionsName") { StringFormat = "Camera actions: {0}" });
        actionsButton.Content = new Icon { Value = "fa-bolt" };

        var photoButton = new Button();
        leftButtons.Children.Add(photoButton);
        photoButton.Classes.Add("iconButton");
        photoButton.Bind(Button.CommandProperty, new Binding("TakePhotoCommand"));
        // The photo button uses threshold 300. The dataset button and the statistics use 340 and
        // 420, so each secondary control is tied to its own width step of the tile.
        photoButton.Bind(Visual.IsVisibleProperty, WidthAtLeast(mainGrid, "300"));
        ToolTip.SetTip(photoButton, "Take photo");
        photoButton.Content = new Icon { Value = "fa-camera" };

        var addToDatasetButton = new AddToDatasetButton();
        leftButtons.Children.Add(addToDatasetButton);
        // The button's DataContext is replaced by the AddToDatasetMenu object, so its own bindings
        // resolve against that object instead of the tile.
        addToDatasetButton.Bind(StyledElement.DataContextProperty, new Binding("AddToDatasetMenu"));
        addToDatasetButton.Bind(Visual.IsVisibleProperty, WidthAtLeast(mainGrid, "340"));

        // Clipping cuts statistics that overflow the star column instead of letting them draw over
        // the right-hand buttons.
        var stats = new StackPanel
        {
            Margin = new Thickness(8, 0, 8, 11),
            VerticalAlignment = VerticalAlignment.Bottom,
            ClipToBounds = true
        };
        Grid.SetColumn(stats, 1);
        bottomPanel.Children.Add(stats);
        stats.Bind(Visual.IsVisibleProperty, WidthAtLeast(mainGrid, "420"));
        stats.Orientation = Orientation.Horizontal;
        stats.Spacing = 10;

        var fpsText = new TextBlock();
        stats.Children.Add(fpsText);
        fpsText.Classes.Add("tileStat");
        // Visibility follows FpsText while the text is formatted from Fps, so a value of 25 reads
        // "25 FPS".
        fpsText.Bind(Visual.IsVisibleProperty, new Binding("!!FpsText.Length"));
        fpsText.Bind(TextBlock.TextProperty, new Binding("Fps") { StringFormat = "{0} FPS" });

        var resolutionText = new TextBlock();
        stats.Children.Add(resolutionText);
        resolutionText.Classes.Add("tileStat");
        resolutionText.Bind(Visual.IsVisibleProperty, new Binding("!!ResolutionText.Length"));
        resolutionText.Bind(TextBlock.TextProperty, new Binding("Resolution"));

        var bitrateText = new TextBlock();
        stats.Children.Add(bitrateText);
        bitrateText.Classes.Add("tileStat");
        bitrateText.Bind(Visual.IsVisibleProperty, new Binding("!!BitrateText.Length"));
        bitrateText.Bind(TextBlock.TextProperty, new Binding("Bitrate"));

        var rightButtons = new StackPanel
        {
            Margin = new Thickness(0, 0, 6, 4),
            VerticalAlignment = VerticalAlignment.Bottom,
            Orientation = Orientation.Horizontal
        };
        Grid.SetColumn(rightButtons, 2);
        bottomPanel.Children.Add(rightButtons);

        // The wrapper panel separates two conditions: HasAudio hides the whole audio area, and the
        // inner group also needs the 300 width step. Both must hold for the slider and mute button
        // to show.
        var audioPanel = new Panel();
        rightButtons.Children.Add(audioPanel);
        audioPanel.Bind(Visual.IsVisibleProperty, new Binding("HasAudio"));

        var volumeGroup = new StackPanel { Name = "volumeGroup" };
        audioPanel.Children.Add(volumeGroup);
        nameScope.Register("volumeGroup", volumeGroup);
        // A transparent background, unlike a null one, makes the whole group area hit-testable,
        // including the gaps between the slider and the button.
        volumeGroup.Background = Brushes.Transparent;
        volumeGroup.Bind(Visual.IsVisibleProperty, WidthAtLeast(mainGrid, "300"));
        volumeGroup.Orientation = Orientation.Horizontal;

        var audioVolume = new Slider { Name = "audioVolume" };
        volumeGroup.Children.Add(audioVolume);
        nameScope.Register("audioVolume", audioVolume);
        audioVolume.Margin = new Thickness(0, 0, 4, 0);
        // The tooltip opens above the slider and is shifted a further 8 units up by the negative
        // offset.
        ToolTip.SetPlacement(audioVolume, PlacementMode.Top);
        ToolTip.SetTip(audioVolume, "Volume");
        ToolTip.SetVerticalOffset(audioVolume, -8);
        audioVolume.Bind(RangeBase.ValueProperty, new Binding("Volume"));

        var muteButton = new Button();
        volumeGroup.Children.Add(muteButton);
        muteButton.Classes.Add("iconButton");
        muteButton.Bind(Button.CommandProperty, new Binding("ToggleMuteCommand"));
        ToolTip.SetTip(muteButton, "Mute / unmute");
        var muteIcons = new Grid();
        muteButton.Content = muteIcons;
        // As with recording, two stacked icons show the opposite states of IsMuted.
        var volumeOnIcon = new Icon();
        muteIcons.Children.Add(volumeOnIcon);
        volumeOnIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsMuted"));
        volumeOnIcon.Value = "fa-volume-high";
        var volumeOffIcon = new Icon();
        muteIcons.Children.Add(volumeOffIcon);
        volumeOffIcon.Bind(Visual.IsVisibleProperty, new Binding("IsMuted"));
        volumeOffIcon.Value = "fa-volume-xmark";

        var moreButton = new Button();
        rightButtons.Children.Add(moreButton);
        moreButton.Classes.Add("iconButton");
        ToolTip.SetTip(moreButton, "More");
        // The flyout opens above the button, aligned to its right edge.
        var moreFlyout = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedRight };

        var boxStyleItem = new MenuItem();
        moreFlyout.Items.Add(boxStyleItem);
        boxStyleItem.Bind(MenuItem.CommandProperty, new Binding("EditDetectionBoxStyleCommand"));
        boxStyleItem.Header = "Detection box style";
        boxStyleItem.Icon = new Icon { FontSize = 13, Value = "fa-palette" };

        var onvifItem = new MenuItem();
        moreFlyout.Items.Add(onvifItem);
        onvifItem.Bind(MenuItem.CommandProperty, new Binding("OpenOnvifSettingsCommand"));
        onvifItem.Header = "Camera settings (ONVIF)";
        // The ONVIF entry stays hidden unless IsOnvifSupported is true. The other entries are
        // always listed.
        onvifItem.Bind(Visual.IsVisibleProperty, new Binding("IsOnvifSupported"));
        onvifItem.Icon = new Icon { FontSize = 13, Value = "fa-sliders" };

        var aiConfigureItem = new MenuItem();
        moreFlyout.Items.Add(aiConfigureItem);
        aiConfigureItem.Bind(MenuItem.CommandProperty, new Binding("AiConfigureCommand"));
        aiConfigureItem.Header = "AI Configure";
        aiConfigureItem.Icon = new Icon { FontSize = 13, Value = "fa-wand-magic-sparkles" };

        moreFlyout.Items.Add(new Separator());

        var statisticsItem = new MenuItem();
        moreFlyout.Items.Add(statisticsItem);
        statisticsItem.Bind(MenuItem.CommandProperty, new Binding("ShowStatisticsCommand"));
        statisticsItem.Header = "Statistics";
        statisticsItem.Icon = new Icon { FontSize = 13, Value = "fa-circle-info" };

        // The flyout is filled before it is assigned, and the button opens it on click in place of
        // a bound command.
        moreButton.Flyout = moreFlyout;
        moreButton.Content = new Icon { Value = "fa-ellipsis" };

        var fullscreenButton = new Button();
        rightButtons.Children.Add(fullscreenButton);
        fullscreenButton.Classes.Add("iconButton");
        fullscreenButton.Bind(Button.CommandProperty, new Binding("ToggleFullscreenCommand"));
        fullscreenButton.Bind(Visual.IsVisibleProperty, new Binding("CanFullscreen"));
        // Like the record tooltip, the bar-separated parameter gives the two texts that
        // IsFullscreen chooses between.
        fullscreenButton.Bind(ToolTip.TipProperty, new Binding("IsFullscreen")
        {
            Converter = BoolToStringConverter.Instance,
            ConverterParameter = "Exit fullscreen|Fullscreen"
        });
        var fullscreenIcons = new Grid();
        fullscreenButton.Content = fullscreenIcons;
        var expandIcon = new Icon();
        fullscreenIcons.Children.Add(expandIcon);
        expandIcon.Bind(Visual.IsVisibleProperty, new Binding("!IsFullscreen"));
        expandIcon.Value = "fa-expand";
        var compressIcon = new Icon();
        fullscreenIcons.Children.Add(compressIcon);
        compressIcon.Bind(Visual.IsVisibleProperty, new Binding("IsFullscreen"));
        compressIcon.Value = "fa-compress";

        // The returned root owns the name scope, and its DataContext drives every binding above
        // that has no explicit source.
        return mainGrid;
    }

    /// <summary>
    /// Builds a new binding on each call, because a Binding carries its own source and parameter.
    /// The source is fixed to the given grid, so the result follows the tile's laid-out width and
    /// is re-evaluated as that width changes. The threshold is passed as a string parameter to
    /// WidthAtLeastConverter.
    /// </summary>
    private static Binding WidthAtLeast(Grid mainGrid, string minimumWidth) =>
        new Binding("Bounds.Width")
        {
            Source = mainGrid,
            Converter = WidthAtLeastConverter.Instance,
            ConverterParameter = minimumWidth
        };
}
