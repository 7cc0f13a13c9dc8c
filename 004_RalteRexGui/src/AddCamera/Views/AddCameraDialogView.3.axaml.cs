/*
 * Builds in code the credential prompt for adding a camera, with a heading, hint, username and
 * password fields, an error line, a busy overlay and Cancel/Ok buttons. Every binding has no
 * explicit source, so each resolves against the DataContext the tree inherits once it is attached.
 * Two-way bindings write typed credentials back to that context. Its IsConnecting,
 * Status.HasError, ErrorMessage and CanConnect values switch the overlay, error text and Ok button
 * on and off.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactions.Custom;
using Avalonia.Xaml.Interactivity;
using RalteRex.Gui.Controls;

namespace RalteRex.Gui.AddCamera.Views;

/// <summary>
/// Dialog view for password entry.
/// </summary>
public partial class AddCameraDialogView : UserControl
{
    public AddCameraDialogView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Returns a fresh, detached tree on each call, so the caller must place it where a DataContext
    /// exposing the bound properties is inherited.
    /// </summary>
    private static Control BuildPasswordContent()
    {
        var root = new Grid
        {
            Margin = new Thickness(20)
        };

        var content = new StackPanel
        {
            Spacing = 10
        };
        root.Children.Add(content);

        content.Children.Add(new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            Text = "Camera Requires Authentication"
        });

        content.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 5, 0, 0),
            Opacity = 0.7,
            Text = "Please enter the username and password for the camera.",
            TextWrapping = TextWrapping.Wrap
        });

        // The grid has no row or column definitions, so the fields, the dim overlay and the busy
        // panel share one cell. Later children draw on top, which lets the overlay and panel cover
        // the fields while connecting.
        var inputGrid = new Grid();
        content.Children.Add(inputGrid);

        var fields = new StackPanel();
        inputGrid.Children.Add(fields);

        fields.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 5, 0, 2),
            FontWeight = FontWeight.SemiBold,
            Text = "Username:"
        });

        var usernameBox = new TextBox
        {
            MaxLength = 100,
            TabIndex = 0,
            PlaceholderText = "Username for authentication"
        };
        usernameBox.Bind(TextBox.TextProperty, new Binding("Username") { Mode = BindingMode.TwoWay });
        // Moves keyboard focus into the username box when it is loaded, so typing can start
        // without a click.
        var focusOnLoaded = new EventTriggerBehavior
        {
            EventName = "Loaded"
        };
        focusOnLoaded.Actions.Add(new FocusControlAction());
        Interaction.GetBehaviors(usernameBox).Add(focusOnLoaded);
        fields.Children.Add(usernameBox);

        fields.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 5, 0, 2),
            FontWeight = FontWeight.SemiBold,
            Text = "Password:"
        });

        var passwordBox = new TextBox
        {
            MaxLength = 100,
            PasswordChar = '*',
            TabIndex = 1,
            PlaceholderText = "Password for authentication"
        };
        // PasswordChar masks only what is displayed; the bound Password value still receives the
        // plain text.
        passwordBox.Bind(TextBox.TextProperty, new Binding("Password") { Mode = BindingMode.TwoWay });
        fields.Children.Add(passwordBox);

        var errorArea = new StackPanel();
        fields.Children.Add(errorArea);

        // The fixed 25 height keeps the row's space even while the error text is hidden, so
        // showing an error does not push the buttons down.
        var errorRow = new StackPanel
        {
            Height = 25
        };
        errorArea.Children.Add(errorRow);

        var errorText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(Colors.Red),
            TextWrapping = TextWrapping.Wrap
        };
        // Visibility and text come from two different paths, so an ErrorMessage shows only while
        // Status.HasError is true.
        errorText.Bind(Visual.IsVisibleProperty, new Binding("Status.HasError"));
        errorText.Bind(TextBlock.TextProperty, new Binding("ErrorMessage"));
        errorRow.Children.Add(errorText);

        // At 0.04 opacity the black fill only faintly dims the fields. It is shown by the same
        // IsConnecting value as the busy panel.
        var dimOverlay = new Border
        {
            Background = new ImmutableSolidColorBrush(Colors.Black),
            Opacity = 0.04,
            BoxShadow = BoxShadows.Parse("0 4 8 0 #66000000"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        dimOverlay.Bind(Visual.IsVisibleProperty, new Binding("IsConnecting"));
        inputGrid.Children.Add(dimOverlay);

        var busyPanel = new Border
        {
            CornerRadius = new CornerRadius(4),
            BoxShadow = BoxShadows.Parse("0 4 8 0 #66000000"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(15, 5, 15, 5),
            VerticalAlignment = VerticalAlignment.Center
        };
        busyPanel.Bind(Visual.IsVisibleProperty, new Binding("IsConnecting"));
        // Takes the background from a resource observable instead of a fixed brush, so it follows
        // theme resource changes.
        busyPanel.Bind(Border.BackgroundProperty, busyPanel.GetResourceObservable("SolidBackgroundFillColorBaseBrush"));
        inputGrid.Children.Add(busyPanel);

        var busyContent = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 15
        };
        busyPanel.Child = busyContent;

        busyContent.Children.Add(new ProgressRing
        {
            IsIndeterminate = true,
            Width = 50,
            Height = 50
        });

        busyContent.Children.Add(new TextBlock
        {
            Text = "Connecting to camera...",
            HorizontalAlignment = HorizontalAlignment.Center
        });

        var buttons = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        content.Children.Add(buttons);

        // Tab order runs username 0, password 1, Ok 3, then Cancel 4, even though Cancel sits to
        // the left of Ok.
        var cancelButton = new Button
        {
            MinWidth = 80,
            TabIndex = 4,
            Content = "Cancel"
        };
        // The Dialog. prefix resolves the cancel command through a nested object on the
        // DataContext, unlike the Ok command.
        cancelButton.Bind(Button.CommandProperty, new Binding("Dialog.CancelCommand"));
        buttons.Children.Add(cancelButton);

        // IsDefault makes Enter invoke Ok, but only while CanConnect keeps the button enabled.
        var okButton = new Button
        {
            MinWidth = 80,
            IsDefault = true,
            TabIndex = 3,
            Content = "Ok"
        };
        okButton.Bind(Button.CommandProperty, new Binding("OkCommand"));
        okButton.Bind(InputElement.IsEnabledProperty, new Binding("CanConnect"));
        buttons.Children.Add(okButton);

        return root;
    }
}
