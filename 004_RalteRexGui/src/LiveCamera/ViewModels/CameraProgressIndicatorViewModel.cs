/*
 * Holds the text for a camera progress indicator; the toolkit generates an observable Text
 * property from the field.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public partial class CameraProgressIndicatorViewModel : ViewModelBase
{
	public CameraProgressIndicatorViewModel(string text)
	{
		Text = text;
	}
	[ObservableProperty] private string _text = string.Empty;
}
