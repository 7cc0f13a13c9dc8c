/*
 * Shows the Source video view as its only child and replaces the child whenever Source changes; a
 * view that is not a Control leaves no child.
 */
using Avalonia;
using Avalonia.Controls;
using RalteRex.Gstreamer;

namespace RalteRex.Gui.LiveCamera.Views;

public class VideoPresenter : Decorator
{
	public static readonly StyledProperty<IVideoView?> SourceProperty =
		AvaloniaProperty.Register<VideoPresenter, IVideoView?>(nameof(Source));

	public IVideoView? Source
	{
		get => GetValue(SourceProperty);
		set => SetValue(SourceProperty, value);
	}

	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
	{
		base.OnPropertyChanged(change);
		if (change.Property == SourceProperty)
			Child = change.GetNewValue<IVideoView?>() as Control;				
	}
}
