/*
 * Exposes the parent's camera model as a log source, read on each access so it follows the parent.
 */
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public class CameraLogViewModel:ViewModelBase
{
	private readonly CameraSelectedViewModel _parent;

	public CameraLogViewModel(CameraSelectedViewModel parent)
	{
		_parent = parent;
	}

	public Logging.ILogSource LogSource => _parent.CameraModel;
}
