/*
 * Settings user control that builds its layout from the paired markup and adds no behaviour of its
 * own.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace RalteRex.Gui.ApplicationRoot.Pages.Controls
{
	/// <summary>
	/// Interaction logic for SettingsPage.axaml
	/// </summary>
	public partial class SettingsPage : UserControl
	{
		public SettingsPage()
		{
			this.InitializeComponent();
		}

		protected override void OnLoaded(RoutedEventArgs e)
		{
			// Only forwards to the base handler, so loading behaves as for any UserControl.
			base.OnLoaded(e);
		}
	}
}
