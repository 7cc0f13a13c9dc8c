/*
 * Holds a named bucket of statistic rows; an empty Name marks the unnamed subgroup.
 */
using System.Collections.ObjectModel;
using RalteRex.Common.Models.Statistics;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public class CameraStatisticsSubgroupViewModel
{
    public required string Name { get; set; }
    public required ObservableCollection<CameraStatisticsItemViewModel> Items { get; set; } = new();
}
