/*
 * View model for the main window. It builds the main and footer navigation lists from page
 * factories, and it restores the saved page selection on initialize. Whenever SelectedPage
 * changes, it disposes the old content and builds new content for the selected page. It also
 * follows the window state to switch the navigation pane mode, and shows a camera-set name overlay
 * that fades after 900 ms. The detection breakdown window is opened at most once at a time.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentAvalonia.UI.Controls;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.ApplicationRoot.Pages;
using RalteRex.Gui.Logging;

namespace RalteRex.Gui.ApplicationRoot;

partial class MainWindowViewModel : ViewModelBase
{
    public string AppName { get; } = "RalteRex";
    public string AppVersion { get; private set; } = string.Empty;
    public string Title { get; private set; }

    [ObservableProperty] private ObservableCollection<PageItemViewModel> pages = [];
    [ObservableProperty] private ObservableCollection<PageItemViewModel> footerPages = [];

    [ObservableProperty] private PageItemViewModel? selectedPage;
    [ObservableProperty] private WindowState windowState;
    [ObservableProperty] private bool isMaximized;

    [ObservableProperty] private FANavigationViewPaneDisplayMode navigationDisplayMode;
    [ObservableProperty] private bool isFullScreen;
    [ObservableProperty] private ViewModelBase? currentContent;
    [ObservableProperty] private LiveCameraPageViewModel? activeCameraGridPage;
    [ObservableProperty] private string? switchOverlayText;
    [ObservableProperty] private double switchOverlayOpacity;

    private readonly AppModel _model;
    private readonly Configuration.Services.ConfigService _configService;
    private readonly Logging.LogWindowService _logWindowService;
    private readonly Services.CameraRepository _cameraRepository;
    private Views.DetectionBreakdownWindow? _detectionBreakdownWindow;
    private CancellationTokenSource? _overlayHideCts;

    public SystemUsageViewModel SystemUsage { get; }

    [RelayCommand]
    private void ShowDetectionBreakdown()
    {
        // Only one breakdown window is kept; asking again brings the open one to the front.
        if (_detectionBreakdownWindow is not null)
        {
            _detectionBreakdownWindow.Activate();
            return;
        }

        var window = new Views.DetectionBreakdownWindow
        {
            DataContext = new DetectionBreakdownViewModel(_cameraRepository)
        };
        // Clearing the field when the window closes lets the next call create a new window.
        window.Closed += (_, _) => _detectionBreakdownWindow = null;
        _detectionBreakdownWindow = window;

        // Owned by the main window so it stays in front of it.
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow is { } owner)
        {
            window.Show(owner);
        }
        else
        {
            window.Show();
        }
    }

    public MainWindowViewModel(
        AppModel model,
        Configuration.Services.ConfigService configService,
        Logging.LogWindowService logWindowService,
        Services.CameraRepository cameraRepository,
        Pages.SettingsPageViewModel.Factory settingsPageViewModelFactory,
        Pages.LiveCameraPageViewModel.Factory liveCameraPageViewModelFactory,
        Pages.EditCamerasPageViewModel.Factory editCamerasPageViewModelFactory,
        Pages.CameraEventLogPageViewModel.Factory cameraEventLogPageViewModelFactory,
        Training.ViewModels.TrainingPageViewModel.Factory trainingPageViewModelFactory
        )
    {
        _model = model;
        _configService = configService;
        _cameraRepository = cameraRepository;
        SystemUsage = new SystemUsageViewModel(cameraRepository);
        _logWindowService = logWindowService;
        // This is the starting pane mode; OnWindowStateChanged switches it between compact and
        // minimal later.
        NavigationDisplayMode = FANavigationViewPaneDisplayMode.LeftCompact;

            // A page's Id is its title, so these titles are also the values matched against the
            // saved SelectedMainPage; renaming one stops that selection from being restored. Each
            // entry keeps a factory, so every selection builds a new view model.
            Pages = new ObservableCollection<PageItemViewModel>
            {
                new("Grid", () => liveCameraPageViewModelFactory(), new FASymbolIconSource { Symbol = FASymbol.ViewAll }),
                new("Edit cameras", () => editCamerasPageViewModelFactory(), new FASymbolIconSource { Symbol = FASymbol.List }),
                new("Event Log", () => cameraEventLogPageViewModelFactory(), new FASymbolIconSource { Symbol = FASymbol.Clock }),
                new("Training", () => trainingPageViewModelFactory(), new FASymbolIconSource { Symbol = FASymbol.Library })
        };

        FooterPages = new ObservableCollection<PageItemViewModel>
        {
            new("Settings", () => settingsPageViewModelFactory(), new FASymbolIconSource { Symbol = FASymbol.Settings })
        };

        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;
        AppVersion = string.IsNullOrEmpty(version) ? "Version unknown" : "Version " + version;
        Title = AppName;

        SystemUsage.Refresh();
    }

    protected override void OnInitialize()
    {
        // Footer pages are searched too, so a saved "Settings" selection is restored; with no
        // match the first main page, "Grid", is chosen. Setting SelectedPage runs
        // UpdateCurrentPage through OnPropertyChanged.
        var allPages = Pages.Concat(FooterPages).ToList();
        SelectedPage = allPages.FirstOrDefault(p => p.Id == _configService.Config.SelectedMainPage) ?? Pages[0];
    }

    [RelayCommand]
    private void ShowAppLog()
    {
        _logWindowService.ShowAppLog();
    }

    [RelayCommand]
    private void OpenSettings()
    {
        // Settings is the only footer page, so the first footer entry is the one to select.
        var settings = FooterPages.FirstOrDefault();
        if (settings != null)
        {
            SelectedPage = settings;
        }
    }

    internal void ShowCameraSetSwitchOverlay(string cameraSetName)
    {
        // Cancel any pending hide so consecutive switches don't fight each other.
        _overlayHideCts?.Cancel();
        // Each call keeps its own token, so a newer switch cancels the older delay, and that delay
        // cannot hide the overlay early.
        var cts = _overlayHideCts = new CancellationTokenSource();

        SwitchOverlayText = cameraSetName;
        SwitchOverlayOpacity = 1.0;
        _ = HideOverlayAfterDelay(cts.Token);
    }

    private async Task HideOverlayAfterDelay(CancellationToken token)
    {
        try
        {
            // Cancelling the token makes the delay throw TaskCanceledException, which is caught
            // below so this discarded task ends without fault.
            await Task.Delay(900, token);
            SwitchOverlayOpacity = 0;
        }
        catch (TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// WindowState changes update the pane mode and full-screen flags; SelectedPage changes swap
    /// the page content.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(WindowState))
        {
            OnWindowStateChanged();
        }

        if (e.PropertyName == nameof(SelectedPage))
        {
            UpdateCurrentPage();
        }
        base.OnPropertyChanged(e);
    }

    private void UpdateCurrentPage()
    {
        try
        {
            if (SelectedPage == null)
            {
                return;
            }

            _model.SelectedPage = SelectedPage.Id;
            _logger.LogUserAction("selected page changed to {0}", SelectedPage.Id);

            // The previous page is disposed before the factory builds the new one, so both never
            // exist together.
            CurrentContent?.Dispose();

            var content = SelectedPage.Factory();
            content.Initialize();
            // Both properties go through null before taking their new values, so bound views drop
            // the disposed page first.
            CurrentContent = null;
            ActiveCameraGridPage = null;
            CurrentContent = content;
            // This stays null unless the new page is the live camera grid.
            ActiveCameraGridPage = content as LiveCameraPageViewModel;
            _logger.Info("Update main app page to {0}", content.GetType().Name);
        }
        catch (System.Exception ex)
        {
            _logger.Error(ex, "Failed to switch main page");
        }
    }

    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    private void OnWindowStateChanged()
    {
        // Full screen shrinks the pane to minimal; every other state uses compact.
        IsFullScreen = WindowState == WindowState.FullScreen;
        IsMaximized = WindowState == WindowState.Maximized;
        if (IsFullScreen)
        {
            NavigationDisplayMode = FANavigationViewPaneDisplayMode.LeftMinimal;
        }
        else
        {
            NavigationDisplayMode = FANavigationViewPaneDisplayMode.LeftCompact;
        }
    }
}
