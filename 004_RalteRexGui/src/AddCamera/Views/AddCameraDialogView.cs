/*
 * Builds the manual camera-entry form in code as one vertical stack of fields, each bound by path
 * to a property on the control's DataContext. The view keeps no state of its own: input boxes
 * write edits back through two-way bindings, and each section shows or hides through boolean flags
 * on the view model. BuildManualEntryContent assembles the whole tree and returns it wrapped in a
 * ScrollViewer tagged for row 1 of a parent Grid; the caller must add it. CreateFieldLabel gives
 * every field the same bold heading, and InitializeComponent loads the markup half of this partial
 * class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using RalteRex.Gui.AddCamera.ViewModels;
using RalteRex.Gui.LiveCamera.Views;

namespace RalteRex.Gui.AddCamera.Views
{
    /// <summary>
    /// UserControl for manual camera stream addition.
    /// </summary>
    public partial class AddCameraDialogView : UserControl
    {
        /// <summary>
        /// Loads the XAML that belongs to this partial class into this instance through
        /// AvaloniaXamlLoader.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Returns a new, unattached tree on each call. The caller has to insert it, and all of its
        /// bindings resolve against whatever DataContext it inherits there.
        /// </summary>
        private ScrollViewer BuildManualEntryContent()
        {
            var content = new StackPanel
            {
                Spacing = 15,
                Margin = new Thickness(20, 20, 20, 20)
            };

            var title = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.Bold
            };
            // The path goes through a nested Dialog object, so the title stays empty until the
            // context exposes Dialog with a Title.
            title.Bind(TextBlock.TextProperty, new Binding("Dialog.Title"));
            content.Children.Add(title);

            content.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 5, 0, 0),
                Opacity = 0.7,
                Text = "Enter camera details and preview the stream before adding.",
                TextWrapping = TextWrapping.Wrap
            });

            // Stream address
            var urlPanel = new StackPanel();
            // The URL section depends only on ShowUrlInput. It is independent of the source panel
            // below, so both sections can be visible or hidden at the same time.
            urlPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowUrlInput"));
            urlPanel.Children.Add(CreateFieldLabel("Camera URL *"));
            var urlBox = new TextBox
            {
                MaxLength = 500,
                PlaceholderText = "rtsp://, http://, https://, file://, or YouTube URL"
            };
            // PropertyChanged pushes every keystroke into Url instead of waiting for focus to
            // leave. Anything that reacts to Url, such as validation or the preview, therefore
            // sees each partial edit as the user types.
            urlBox.Bind(TextBox.TextProperty, new Binding("Url")
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            urlPanel.Children.Add(urlBox);
            urlPanel.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 5, 0, 0),
                FontSize = 11,
                Opacity = 0.6,
                Text = "Supports: RTSP, M3U8, YouTube, local files, and HTTP streams"
            });
            content.Children.Add(urlPanel);

            // Fixed source description
            var sourcePanel = new StackPanel();
            // The leading "!" negates the flag, so this panel appears only when IsManualSource is
            // false and a fixed SourceDescription is shown in place of typed input.
            sourcePanel.Bind(Visual.IsVisibleProperty, new Binding("!IsManualSource"));
            sourcePanel.Children.Add(CreateFieldLabel("Source"));
            var sourceText = new TextBlock();
            sourceText.Bind(TextBlock.TextProperty, new Binding("SourceDescription"));
            sourcePanel.Children.Add(sourceText);
            content.Children.Add(sourcePanel);

            // Camera name
            var namePanel = new StackPanel();
            namePanel.Children.Add(CreateFieldLabel("Camera Name *"));
            var nameBox = new TextBox
            {
                MaxLength = 100,
                PlaceholderText = "Enter a descriptive name for this camera"
            };
            nameBox.Bind(TextBox.TextProperty, new Binding("Name") { Mode = BindingMode.TwoWay });
            namePanel.Children.Add(nameBox);
            content.Children.Add(namePanel);

            var settingsHost = new ContentControl();
            // The settings area is whatever SettingsViewModel holds. What it looks like depends on
            // a data template resolving that object, and a null value shows nothing.
            settingsHost.Bind(ContentControl.ContentProperty, new Binding("SettingsViewModel"));
            content.Children.Add(settingsHost);

            // Credentials
            var usernamePanel = new StackPanel();
            // Username and password are bound to the same ShowCredentials flag, so they always
            // appear and disappear together.
            usernamePanel.Bind(Visual.IsVisibleProperty, new Binding("ShowCredentials"));
            usernamePanel.Children.Add(CreateFieldLabel("Username"));
            var usernameBox = new TextBox
            {
                MaxLength = 100,
                PlaceholderText = "Username for authentication (if required)"
            };
            usernameBox.Bind(TextBox.TextProperty, new Binding("Username") { Mode = BindingMode.TwoWay });
            usernamePanel.Children.Add(usernameBox);
            content.Children.Add(usernamePanel);

            var passwordPanel = new StackPanel();
            passwordPanel.Bind(Visual.IsVisibleProperty, new Binding("ShowCredentials"));
            passwordPanel.Children.Add(CreateFieldLabel("Password"));
            // PasswordChar masks only what is displayed; the bound Password property still
            // receives the typed text unchanged.
            var passwordBox = new TextBox
            {
                MaxLength = 100,
                PasswordChar = '*',
                PlaceholderText = "Password for authentication (if required)"
            };
            passwordBox.Bind(TextBox.TextProperty, new Binding("Password") { Mode = BindingMode.TwoWay });
            passwordPanel.Children.Add(passwordBox);
            content.Children.Add(passwordPanel);

            // Validation errors
            var errorText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.Red,
                TextWrapping = TextWrapping.Wrap
            };
            // The double "!!" turns the count into a boolean: a Count of 0 gives false and hides
            // the text, while 3 gives true and shows it. Visibility follows the error list, not
            // whether ErrorMessage is empty.
            errorText.Bind(Visual.IsVisibleProperty, new Binding("!!ValidationErrors.Count"));
            errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
            content.Children.Add(errorText);

            // Preview
            var previewBorder = new Border
            {
                Padding = new Thickness(15, 15, 15, 15),
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(4, 4, 4, 4)
            };
            previewBorder.Bind(Visual.IsVisibleProperty, new Binding("ShowPreview"));
            // The brush is looked up as a theme resource observable, so it updates when the
            // resource changes instead of being fixed at build time.
            previewBorder.Bind(Border.BorderBrushProperty, previewBorder.GetResourceObservable("ExpanderContentBorderBrush"));

            // Both children go into the grid's single cell and overlap, with the live preview and
            // the placeholder sharing the same area.
            var previewGrid = new Grid();
            previewBorder.Child = previewGrid;

            var previewHost = new ContentControl();
            previewHost.Bind(ContentControl.ContentProperty, new Binding("PreviewCamera"));
            // The preview shows on IsPreviewActive, but the placeholder hides on a different flag,
            // IsPreviewRunning. If the two disagree, both layers or neither can be visible at
            // once.
            previewHost.Bind(Visual.IsVisibleProperty, new Binding("IsPreviewActive"));
            previewGrid.Children.Add(previewHost);

            var placeholderPanel = new StackPanel();
            placeholderPanel.Bind(Visual.IsVisibleProperty, new Binding("!IsPreviewRunning"));
            placeholderPanel.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 10),
                FontWeight = FontWeight.SemiBold,
                Text = "Camera Preview"
            });
            placeholderPanel.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 10),
                Opacity = 0.7,
                Text = "Enter a valid URL above to see a preview of the camera stream.",
                TextWrapping = TextWrapping.Wrap
            });

            // The fixed 200-pixel height keeps the placeholder area the same size whether or not
            // any text wraps.
            var placeholderBox = new Border
            {
                Height = 200,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                CornerRadius = new CornerRadius(4, 4, 4, 4)
            };
            placeholderBox.Bind(Border.BackgroundProperty, placeholderBox.GetResourceObservable("ExpanderChevronBackground"));

            var placeholderContent = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 10
            };
            // The glyph comes from the font family named fa-solid, so the icon depends on that
            // font being available to the application.
            placeholderContent.Children.Add(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontFamily = new FontFamily("fa-solid"),
                FontSize = 48,
                Opacity = 0.3,
                Text = "\uF03E"
            });
            placeholderContent.Children.Add(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Opacity = 0.5,
                Text = "Camera preview will appear here"
            });
            placeholderContent.Children.Add(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 11,
                Opacity = 0.4,
                Text = "Enter a valid camera URL to start preview"
            });
            placeholderBox.Child = placeholderContent;
            placeholderPanel.Children.Add(placeholderBox);
            previewGrid.Children.Add(placeholderPanel);
            content.Children.Add(previewBorder);

            // Dialog buttons
            var buttonPanel = new StackPanel
            {
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            Grid.SetRow(buttonPanel, 2);

            var cancelButton = new Button
            {
                MinWidth = 80,
                Content = "Cancel"
            };
            // Cancel reaches through Dialog to its command, unlike Save, which binds directly on
            // the view model.
            cancelButton.Bind(Button.CommandProperty, new Binding("Dialog.CancelCommand"));
            buttonPanel.Children.Add(cancelButton);

            var saveButton = new Button
            {
                MinWidth = 80,
                IsDefault = true
            };
            // IsDefault lets the Enter key invoke Save. Enabled state comes from CanSave, and the
            // bound command's own CanExecute can also disable the button.
            saveButton.Bind(Button.CommandProperty, new Binding("Save"));
            saveButton.Bind(ContentControl.ContentProperty, new Binding("SaveButtonText"));
            saveButton.Bind(InputElement.IsEnabledProperty, new Binding("CanSave"));
            buttonPanel.Children.Add(saveButton);
            content.Children.Add(buttonPanel);

            // With Auto, the scroll bar appears only when the form is taller than the space the
            // dialog gives it.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = content
            };
            Grid.SetRow(scrollViewer, 1);
            return scrollViewer;
        }

        /// <summary>
        /// A new TextBlock is created for each call because a control can have only one parent, so
        /// a single label instance cannot be reused across fields.
        /// </summary>
        private static TextBlock CreateFieldLabel(string text)
        {
            return new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 5),
                FontWeight = FontWeight.SemiBold,
                Text = text
            };
        }
    }
}
