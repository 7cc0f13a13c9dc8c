using System;
using System.Text.Json;
using Autofac;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using FluentAvalonia.UI.Controls;
using RalteRex.Gui.AddCamera.ViewModels;
using RalteRex.Gui.AddCamera.Views;
using RalteRex.Gui.ApplicationRoot;
using RalteRex.Gui.ApplicationRoot.Pages;
using RalteRex.Gui.ApplicationRoot.Pages.Controls;
using RalteRex.Gui.CameraSet;
using RalteRex.Gui.Training.ViewModels;
using RalteRex.Gui.Training.Views;
using RalteRex.Gui.ViewModels.Dialogs;
using NLog;
using RalteRex.Common.Controls.DialogHost;
namespace RalteRex.Gui
{
	public partial class MainWindow : Window
	{
		private static readonly NLog.ILogger _logger = LogManager.GetCurrentClassLogger();
		private WindowVisibilityMonitor? _visibilityMonitor;
		private DispatcherTimer? _appMenuUsageTimer;
		public MainWindow()
		{
			_logger.Info("MainWindow::MainWindow");
			InitializeComponent();
			Loaded += MainWindowLoaded;
			TitleBarDragRegion.PointerPressed += OnTitleBarDragRegionPointerPressed;
			Opened += (_, _) =>
			{
				// Attach only once, so the same monitor is kept if Opened fires again.
				if (_visibilityMonitor == null)
				{
					_visibilityMonitor = WindowVisibilityMonitor.TryAttach(this);
				}
			};
			Closed += (_, _) =>
			{
				_visibilityMonitor?.Dispose();
				// Clearing the field lets a later Opened attach a new monitor.
				_visibilityMonitor=null;
			};
		}
		private void MainWindowLoaded(object? sender, RoutedEventArgs e)
		{
			_logger.Info("MainWindow::Loaded");

		}
		
		// Title Bar Event Handlers
		private void OnMinimizeClick(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState.Minimized;
		}
		
		private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
		{
			WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
		}
		
		private void OnCloseClick(object sender, RoutedEventArgs e)
		{
			Close();
		}

		// Application menu flyout shown when the logo button is clicked.
		private void OnAppMenuOpening(object? sender, EventArgs e)
		{
			AppMenuChevron.Classes.Set("open", true);
			var usage = (DataContext as MainWindowViewModel)?.SystemUsage;
			if (usage == null)
				return;
			usage.Refresh();
			// The flyout content isn't visually generated until the popup has actually opened,
			// so referring to its controls by name here is unreliable -- the bars live in
			// SystemUsageView for that reason. Refresh on open, then once a second while open.
			_appMenuUsageTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			// Detaching first keeps the handler attached exactly once when the menu is opened more
			// than once.
			_appMenuUsageTimer.Tick -= OnAppMenuUsageTick;
			_appMenuUsageTimer.Tick += OnAppMenuUsageTick;
			_appMenuUsageTimer.Start();
		}

		private void OnAppMenuClosed(object? sender, EventArgs e)
		{
			AppMenuChevron.Classes.Set("open", false);
			// The timer is reused across openings, so it is only stopped here and refreshing
			// happens only while the menu is open.
			_appMenuUsageTimer?.Stop();
		}

		private void OnAppMenuUsageTick(object? sender, EventArgs e)
		{
			(DataContext as MainWindowViewModel)?.SystemUsage.Refresh();
		}

		// Title Bar Drag Functionality
		private void OnTitleBarDragRegionPointerPressed(object? sender, PointerPressedEventArgs e)
		{
			// Only start drag if left mouse button is pressed
			if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			{
				// Check if this is a double click for maximize/restore
				if (e.ClickCount == 2)
				{
					// A double click toggles maximize instead of starting a drag, the same as a
					// native title bar.
					WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
				}
				else
				{
					BeginMoveDrag(e);
				}
			}
		}
		
		protected override void OnKeyDown(KeyEventArgs e)
		{
			var key = e.Key;
			// Escape only leaves full screen. Other window states are left alone.
			if (key == Key.Escape && WindowState == WindowState.FullScreen)
			{
				WindowState = WindowState.Normal;
			}

			if (key == Key.F11)
			{
				WindowState = WindowState != WindowState.FullScreen ? WindowState.FullScreen : WindowState.Normal;
			}

			// Camera set switching (scenes): ctrl+tab / ctrl+N flip through the user's named camera
			// sets, just like the tabs in the strip.
			if (e.KeyModifiers == KeyModifiers.Control && DataContext is MainWindowViewModel mainVm
					&& mainVm.CurrentContent is LiveCameraPageViewModel liveVm)
			{
				HandleCameraSetSwitchShortcut(key, mainVm, liveVm, e);
			}

			// Runs after the shortcuts, so handlers further on still see Handled for consumed
			// camera set keys.
			base.OnKeyDown(e);
		}

		private static void HandleCameraSetSwitchShortcut(Key key, MainWindowViewModel mainVm,
				LiveCameraPageViewModel liveVm, KeyEventArgs e)
		{
			var tabs = liveVm.CameraSetTabs;
			CameraSetSummary? target = null;

			if (key == Key.Tab)
			{
				if (tabs.Count > 0)
				{
					int i = liveVm.SelectedCameraSetTab == null ? -1 : tabs.IndexOf(liveVm.SelectedCameraSetTab);
					// Wraps to the first tab after the last one; with no tab selected i is -1, so
					// Ctrl+Tab goes to the first tab. With 3 tabs and index 2 selected, (2 + 1) %
					// 3 = 0.
					target = tabs[(i + 1) % tabs.Count];
				}
				// Marked handled even when there are no tabs, so Ctrl+Tab never reaches focus
				// navigation while the live page is shown.
				e.Handled = true;
			}
			else if (key >= Key.D1 && key <= Key.D9)
			{
				// Ctrl+1 maps to index 0 and Ctrl+9 to index 8. A digit past the tab count still
				// sets Handled, so the key is swallowed and nothing switches.
				int n = (int)key - (int)Key.D1;
				if (n < tabs.Count)
					target = tabs[n];
				e.Handled = true;
			}

			// Reselecting the current set shows no overlay, so the switch overlay appears only on
			// a real change.
			if (target != null && target != liveVm.SelectedCameraSetTab)
			{
				liveVm.SelectedCameraSetTab = target;
				mainVm.ShowCameraSetSwitchOverlay(target.Name);
			}
		}
	}
}
