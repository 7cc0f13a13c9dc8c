/*
 * Templated Avalonia control that exposes a Text value by reusing TextBlock's Text styled
 * property, so its control template can show the text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;

namespace RalteRex.Gui.LiveCamera.Views;

public class ProgressIndicatorControl : TemplatedControl
{
    /// <summary>
    /// AddOwner shares TextBlock's existing property and its default value instead of registering a
    /// new one.
    /// </summary>
    public static readonly StyledProperty<string> TextProperty = TextBlock.TextProperty.AddOwner<TemplatedControl>();

    public string Text
    {
        get
        {
            return this.GetValue(TextProperty);
        }
        set
        {
            this.SetValue(TextProperty, value);
        }
    }
}
