using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;

namespace RalteRex.Gui.Behaviors
{
    /// <summary>
    /// Behavior to focus an Avalonia Control when it is attached to the visual tree.
    /// If the FocusOnLoad property is True (the default) the focus is placed on the AssociatedObject.
    /// </summary>
    public class FocusBehavior : Behavior<Control>
    {
        public static readonly StyledProperty<bool> FocusOnLoadProperty = AvaloniaProperty.Register<FocusBehavior, bool>(nameof(FocusOnLoad), true);

        public bool FocusOnLoad
        {
            get => GetValue(FocusOnLoadProperty);
            set => SetValue(FocusOnLoadProperty, value);
        }

        /// <summary>
        /// Focus is set each time the control is attached, so a control that is removed and added
        /// again takes focus again.
        /// </summary>
        protected override void OnAttachedToVisualTree()
        {
            base.OnAttachedToVisualTree();

            // Place the focus when the Behavior is attached..
            var control = AssociatedObject;
            if (control is not null && FocusOnLoad)
            {
                control.Focus();
            }
        }

        protected override void OnDetachedFromVisualTree()
        {
            base.OnDetachedFromVisualTree();
        }
    }
}
