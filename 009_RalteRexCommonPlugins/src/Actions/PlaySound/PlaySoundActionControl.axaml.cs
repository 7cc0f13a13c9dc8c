/*
 * Avalonia user control for the play-sound action; its constructor does nothing beyond loading its
 * markup.
 */
using Avalonia.Controls;

namespace RalteRex.CommonPlugins.Actions.PlaySound
{
    /// <summary>
    /// Interaction logic for PlaySoundActionControl.axaml
    /// </summary>
    public partial class PlaySoundActionControl : UserControl
    {
        public PlaySoundActionControl()
        {
            // Builds the child controls declared in the markup, so they exist only after this
            // call.
            InitializeComponent();
        }
    }
}
