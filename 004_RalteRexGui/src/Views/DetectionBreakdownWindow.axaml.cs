using System;
using Avalonia.Controls;
using Avalonia.Threading;

namespace RalteRex.Gui.Views;

/// <summary>Live "detection layers" panel: what the model chain of each running camera does now, refreshed every second while open.</summary>
public partial class DetectionBreakdownWindow : Window
{
  private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

  public DetectionBreakdownWindow()
  {
    InitializeComponent();
    // Refresh only runs when DataContext is a DetectionBreakdownViewModel; with any other or no
    // DataContext each tick does nothing.
    _timer.Tick += (_, _) => (DataContext as ApplicationRoot.DetectionBreakdownViewModel)?.Refresh();
    // Ticking only between Opened and Closed keeps a hidden window from refreshing.
    Opened += (_, _) => _timer.Start();
    Closed += (_, _) => _timer.Stop();
  }
}
