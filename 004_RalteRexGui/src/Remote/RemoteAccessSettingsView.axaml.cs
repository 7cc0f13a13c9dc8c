/*
 * Avalonia user control whose content is defined in its markup.
 */
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;

namespace RalteRex.Gui.Remote;

public partial class RemoteAccessSettingsView : UserControl
{
	public RemoteAccessSettingsView()
	{
		// Builds the markup-defined content.
		InitializeComponent();
	}
}
