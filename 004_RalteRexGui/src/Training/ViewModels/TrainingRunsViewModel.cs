/*
 * View model for a model-training screen. It checks, installs, repairs and removes the training
 * environment, and collects run options into a batch plan and a list of preflight problems. It
 * also starts, resumes, cancels, installs and deletes runs, and shows the selected run's progress,
 * metrics and log. Service events are posted to the UI thread through Dispatcher.UIThread.Post.
 * Option and state changes call QueuePlan, which merges them into one background-priority
 * UpdatePlanAsync. StartRun's CanExecute reads the Problems and _plan that the plan pass fills in,
 * and Dispose detaches the three service handlers added by the constructor.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Helpers;
using RalteRex.Gui.Services;
using RalteRex.Gui.Training.Datasets;
using RalteRex.Gui.Training.Runs;
using RalteRex.Gui.Training.Terminal;

namespace RalteRex.Gui.Training.ViewModels;

public partial class TrainingRunsViewModel : ObservableObject, IDisposable
{
    private static readonly NLog.ILogger _logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly TrainingEnvService _env;
    private readonly TrainingRunService _runs;
    private readonly DatasetRepository _datasets;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Created anew by each RunInstallAsync and cancelled by CancelInstall; it stays null until the
    /// first install, hence the null-conditional cancel.
    /// </summary>
    private CancellationTokenSource? _installCts;
    /// <summary>
    /// Coalescing flag for QueuePlan: true while a plan pass is posted but has not started, so
    /// further changes add no second pass.
    /// </summary>
    private bool _planQueued;
    /// <summary>
    /// Last batch plan from UpdatePlanAsync; null until the first pass with a dataset reaches
    /// PlanBatchAsync, and CanStartRun requires it.
    /// </summary>
    private BatchPlan? _plan;

    /// <summary>
    /// Receives installer output and, after a failed check, the check's output.
    /// </summary>
    public TerminalBuffer EnvConsole { get; } = new();

    public ObservableCollection<Dataset> Datasets { get; } = new();

    public ObservableCollection<string> Problems { get; } = new();
    public ObservableCollection<TrainingRunItemViewModel> Runs { get; } = new();
    public ObservableCollection<TrainingEpochDto> SelectedHistory { get; } = new();
    public ObservableCollection<MetricRow> SelectedMetrics { get; } = new();
    /// <summary>
    /// Shows the selected run's log file, plus live output that belongs to that run only.
    /// </summary>
    public TerminalBuffer RunConsole { get; } = new();
    [ObservableProperty] private string _runHeader = string.Empty;
    [ObservableProperty] private string _runDetail = string.Empty;

    public TrainingRunsViewModel(
        TrainingEnvService env,
        TrainingRunService runs,
        DatasetRepository datasets,
        IDialogService dialogService)
    {
        _env = env;
        _runs = runs;
        _datasets = datasets;
        _dialogService = dialogService;
        // Dispose removes these three handlers again.
        _env.StatusChanged += OnEnvStatusChanged;
        _runs.RunChanged += OnRunChanged;
        _runs.Output += OnRunOutput;

        // Variants[0] requires at least one variant. Assigning SelectedVariant also runs
        // OnSelectedVariantChanged, which sets Resolution and queues a plan.
        Variants = RfDetrVariant.All;
        SelectedVariant = Variants[0];
        Resolution = SelectedVariant.NativeResolution;
        // Assigning here runs OnReserveMiBChanged, which saves the clamped value back to the
        // settings and queues a plan.
        ReserveMiB = TrainingSettings.Load().NvrReserveMiB;

        RefreshDatasets();
        RefreshRuns();
        UpdateEnvText();

        // The check is not awaited, so construction finishes first. Its result arrives later
        // through StatusChanged, and EnvSizeText is set when it completes.
        _ = CheckEnvAsync();
    }

    [ObservableProperty] private string _envStatusText = string.Empty;
    [ObservableProperty] private bool _isEnvReady;
    [ObservableProperty] private bool _isInstalling;
    [ObservableProperty] private string _envSizeText = string.Empty;
    [ObservableProperty] private int _reserveMiB;
    /// <summary>
    /// 0 selects the run console and 1 the environment console.
    /// </summary>
    [ObservableProperty] private int _consoleTab;

    [RelayCommand]
    private void ShowEnvConsole()
    {
        ConsoleTab = 1;
    }

    private void OnEnvStatusChanged(object? sender, EventArgs e)
    {
        // Posting makes UpdateEnvText run on the UI thread, whichever thread raises StatusChanged.
        Dispatcher.UIThread.Post(UpdateEnvText);
    }

    private void UpdateEnvText()
    {
        EnvStatusText = _env.Status.Summary;
        IsEnvReady = _env.IsReady;
        IsInstalling = _env.Status.State == TrainingEnvState.Installing;
        // Re-planning here keeps Problems and StartRun's enabled state in step with the
        // environment.
        QueuePlan();
    }

    private async Task CheckEnvAsync()
    {
        var status = await _env.CheckAsync();
        // The output is dumped only for a broken environment and only when no install is running,
        // so check output is not mixed into a live install log.
        if (status.State == TrainingEnvState.Broken &&
            _env.LastCheckOutput is { } output && !IsInstalling)
        {
            // The second argument is an escape prefix that colours the line in the terminal
            // buffer.
            EnvConsole.WriteLine("Environment check failed:", "\u001B[91m");
            EnvConsole.Write(output);
        }

        var size = await _env.GetSizeBytesAsync();
        // For example, 5,368,709,120 bytes gives 5,368,709,120 / 1024³ = 5.0, shown as "5.0 GB on
        // disk in …". A size of zero or less clears the text.
        EnvSizeText = size > 0
            ? $"{size / 1024.0 / 1024.0 / 1024.0:0.0} GB on disk in {_env.RootPath}"
            : string.Empty;
    }

    [RelayCommand]
    private async Task InstallEnv()
    {
        // A null query result and a GPU without a TorchIndex both fall back to the CPU wording.
        var gpu = await GpuInfo.QueryAsync();
        var torch = gpu?.TorchIndex is { } index
            ? $"the CUDA ({index}) build of PyTorch for your {gpu.Name}"
            : "the CPU build of PyTorch (no usable NVIDIA GPU found - training will be very slow)";

        var confirm = await _dialogService.ShowConfirmAsync(
            "Install training environment",
            $"This downloads about {5.5:0.#} GB into {_env.RootPath}:\n\n" +
            $"• uv (Astral, MIT/Apache-2.0) and a standalone Python {3.12}\n" +
            $"• {torch} (BSD-3-Clause)\n" +
            $"• rfdetr - RF-DETR by Roboflow (Apache-2.0) and its dependencies\n\n" +
            "Nothing from Ultralytics is installed. You can remove it all again here.",
            "Install", "Cancel");
        // A declined dialog installs nothing.
        if (!confirm)
        {
            return;
        }

        await RunInstallAsync();
    }

    [RelayCommand]
    private Task RepairEnv()
    {
        return RunInstallAsync();
    }

    /// <summary>
    /// Shared by install and repair. It clears the environment console, switches to that tab and
    /// keeps IsInstalling true while the installer runs, then checks again so status and size text
    /// update.
    /// </summary>
    private async Task RunInstallAsync()
    {
        EnvConsole.Clear();
        ConsoleTab = 1;
        _installCts = new CancellationTokenSource();
        IsInstalling = true;

        // EnvConsole.Write is the installer's output sink, and the token lets CancelInstall stop
        // it.
        await _env.InstallAsync(EnvConsole.Write, _installCts.Token);

        IsInstalling = false;
        await CheckEnvAsync();
    }

    [RelayCommand]
    private void CancelInstall()
    {
        _installCts?.Cancel();
    }

    [RelayCommand]
    private async Task RemoveEnv()
    {
        // Removal is refused while a run is active, and the reason is shown in StatusText.
        if (_runs.ActiveRun is not null)
        {
            StatusText = "Stop the running training first.";
            return;
        }

        var confirm = await _dialogService.ShowConfirmAsync(
            "Remove training environment",
            "Delete the Python environment and its download cache? Datasets, runs and installed models are kept.",
            "Remove", "Cancel");
        if (confirm)
        {
            await _env.RemoveAsync();
            // The check after removal refreshes the status text and clears or updates the size
            // text.
            await CheckEnvAsync();
        }
    }

    public IReadOnlyList<RfDetrVariant> Variants { get; }

    #region Options

    [ObservableProperty] private Dataset? _selectedDataset;
    [ObservableProperty] private RfDetrVariant _selectedVariant = null!;
    [ObservableProperty] private int _resolution;
    [ObservableProperty] private int _epochs = 50;
    [ObservableProperty] private bool _autoBatch = true;
    [ObservableProperty] private int _batchSize = 4;
    [ObservableProperty] private int _patience = 10;
    [ObservableProperty] private double _learningRate = 1e-4;
    [ObservableProperty] private string _outputModelName = string.Empty;

    [ObservableProperty] private string _planText = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isStarting;
    [ObservableProperty] private double _exportProgress;

    /// <summary>
    /// Rebuilds the list from the repository and keeps the selection by Id. It falls back to the
    /// first dataset, or to null when there is none.
    /// </summary>
    public void RefreshDatasets()
    {
        var selected = SelectedDataset?.Id;
        Datasets.Clear();
        foreach (var dataset in _datasets.Datasets)
        {
            Datasets.Add(dataset);
        }

        // The generated setter runs OnSelectedDatasetChanged only when the value differs, and that
        // handler overwrites OutputModelName.
        SelectedDataset = Datasets.FirstOrDefault(d => d.Id == selected) ?? Datasets.FirstOrDefault();
    }

    /// <summary>
    /// Builds "&lt;letters-and-digits of the name&gt;V&lt;n&gt;", where n is one more than the
    /// highest number already used by a model folder with that prefix.
    /// </summary>
    private static string SuggestName(Dataset dataset)
    {
        // Example: "Front door!" gives the basis "Frontdoor". A name with no letters or digits
        // falls back to "model".
        var basis = new string(dataset.Name.Where(char.IsLetterOrDigit).ToArray());
        if (basis.Length == 0)
        {
            basis = "model";
        }

        var highest = 0;
        var modelsPath = EnvHelper.GetModelsPath();
        if (Directory.Exists(modelsPath))
        {
            foreach (var name in Directory.GetDirectories(modelsPath).Select(Path.GetFileName))
            {
                // Matching ignores case. With folders "FrontdoorV1" and "frontdoorV3-old", the
                // digits read are "1" and "3", so the suggestion is "FrontdoorV4".
                if (name is not null && name.StartsWith(basis + "V", StringComparison.OrdinalIgnoreCase))
                {
                    var digits = new string(name[(basis.Length + 1)..].TakeWhile(char.IsDigit).ToArray());
                    // A folder such as "FrontdoorVx", or digits too large for int, fail TryParse
                    // and are ignored. With no matching folders the result is V1.
                    if (int.TryParse(digits, out var n))
                    {
                        highest = Math.Max(highest, n);
                    }
                }
            }
        }

        return $"{basis}V{highest + 1}";
    }

    /// <summary>
    /// Epochs is raised to at least 1 and Patience to at least 0. The batch size is null under
    /// AutoBatch, which lets the planner choose, and is otherwise at least 1. Resolution, learning
    /// rate and name pass through unchanged.
    /// </summary>
    private TrainingRunOptions Options()
    {
        return new TrainingRunOptions(
            SelectedVariant,
            Resolution,
            Math.Max(1, Epochs),
            AutoBatch ? null : Math.Max(1, BatchSize),
            Math.Max(0, Patience),
            LearningRate,
            OutputModelName);
    }

    partial void OnReserveMiBChanged(int value)
    {
        var settings = TrainingSettings.Load();
        // Only the saved value is clamped: typing 20000 saves 16384 while ReserveMiB itself stays
        // 20000.
        settings.NvrReserveMiB = Math.Clamp(value, 0, 16384);
        settings.Save();

        QueuePlan();
    }

    partial void OnSelectedDatasetChanged(Dataset? value)
    {
        if (value is not null)
        {
            OutputModelName = SuggestName(value);
        }

        QueuePlan();
    }

    partial void OnSelectedVariantChanged(RfDetrVariant value)
    {
        // Each variant change resets Resolution to the variant's native value, and that change
        // also calls QueuePlan, so both calls collapse into one pass.
        Resolution = value.NativeResolution;
        QueuePlan();
    }

    partial void OnResolutionChanged(int value)
    {
        QueuePlan();
    }

    partial void OnAutoBatchChanged(bool value)
    {
        QueuePlan();
    }

    partial void OnBatchSizeChanged(int value)
    {
        QueuePlan();
    }

    partial void OnOutputModelNameChanged(string value)
    {
        QueuePlan();
    }

    /// <summary>
    /// Bursts of property changes in one UI turn produce a single UpdatePlanAsync at Background
    /// priority, which runs after the pending updates.
    /// </summary>
    private void QueuePlan()
    {
        if (_planQueued)
        {
            return;
        }

        _planQueued = true;
        Dispatcher.UIThread.Post(async () =>
        {
            // The flag is cleared before awaiting, so changes made during the asynchronous plan
            // queue another pass.
            _planQueued = false;
            await UpdatePlanAsync();
        }, DispatcherPriority.Background);
    }

    private async Task UpdatePlanAsync()
    {
        // Problems are cleared first, so a pass with no dataset leaves the list empty.
        Problems.Clear();

        var dataset = SelectedDataset;
        if (dataset is null)
        {
            PlanText = "Create a dataset on the Datasets tab first.";
            return;
        }

        var options = Options();
        // A null batch size asks the planner to choose one, and a plan BatchSize of 0 means
        // nothing fits in free GPU memory.
        _plan = await TrainingRunService.PlanBatchAsync(options.Variant, options.Resolution, options.BatchSize);
        PlanText = _plan.Explanation;

        foreach (var problem in _runs.Preflight(dataset, options))
        {
            Problems.Add(problem);
        }

        if (_plan.BatchSize == 0)
        {
            Problems.Add("Not enough free GPU memory for this variant and resolution (see above).");
        }

        // CanStartRun depends on Problems and _plan, which the command does not observe, so it
        // must be notified explicitly.
        StartRunCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private Task RecheckPlan()
    {
        return UpdatePlanAsync();
    }

    private bool CanStartRun()
    {
        return !IsStarting && Problems.Count == 0 && SelectedDataset is not null && _plan is not null;
    }

    /// <summary>
    /// Runs the plan again instead of trusting the queued pass, so the checks match the current
    /// options. It then exports the dataset, starts the trainer and selects the new run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartRun))]
    private async Task StartRun()
    {
        var dataset = SelectedDataset;
        if (dataset is null)
        {
            return;
        }

        IsStarting = true;
        try
        {
            await UpdatePlanAsync();
            // Any problem, a missing plan or a zero batch size stops here, and the finally block
            // still resets the state.
            if (Problems.Count > 0 || _plan is null || _plan.BatchSize == 0)
            {
                return;
            }

            dataset.Flush();

            StatusText = "Exporting the dataset…";
            // Progress<T> reports on the context it was created on. A fraction of 0.25 becomes 25
            // in ExportProgress.
            var progress = new Progress<double>(p => ExportProgress = p * 100);
            var run = await _runs.CreateAsync(dataset, Options(), _plan, progress);

            var started = _runs.Start(run);
            StatusText = started
                ? $"Training '{run.OutputModelName}'…"
                : "Could not start the trainer - see the log.";

            RefreshRuns();
            // Selecting the new run reloads its log through OnSelectedRunChanged, and ConsoleTab 0
            // shows the run console.
            SelectedRun = Runs.FirstOrDefault(r => r.Run == run);
            ConsoleTab = 0;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Starting a training run failed");
            StatusText = "Failed: " + ex.Message;
        }
        finally
        {
            IsStarting = false;
            ExportProgress = 0;
            // The re-plan after every attempt refreshes Problems and StartRun's state.
            QueuePlan();
        }
    }

    #endregion

    #region Runs

    [ObservableProperty] private TrainingRunItemViewModel? _selectedRun;
    [ObservableProperty] private TrainingRunItemViewModel? _compareRun;
    [ObservableProperty] private double _runProgress;
    [ObservableProperty] private bool _isSelectedRunActive;
    [ObservableProperty] private bool _canResumeSelected;
    [ObservableProperty] private bool _canInstallSelected;
    /// <summary>
    /// Incremented each time SelectedHistory is rebuilt, giving bindings a single value that
    /// changes.
    /// </summary>
    [ObservableProperty] private int _historyVersion;

    /// <summary>
    /// Rebuilds every item view model and restores the selected and compared runs by Id. A compared
    /// run that is gone becomes null, and the selection falls back to the first run.
    /// </summary>
    private void RefreshRuns()
    {
        var selected = SelectedRun?.Run.Id;
        var compare = CompareRun?.Run.Id;

        Runs.Clear();
        foreach (var run in _runs.Runs)
        {
            Runs.Add(new TrainingRunItemViewModel(run));
        }

        // The rebuilt items are new objects, so this assignment runs OnSelectedRunChanged and
        // re-reads the log.
        SelectedRun = Runs.FirstOrDefault(r => r.Run.Id == selected) ?? Runs.FirstOrDefault();
        CompareRun = Runs.FirstOrDefault(r => r.Run.Id == compare);
    }

    /// <summary>
    /// A null or unknown run leads to a full rebuild. A known run, matched by reference, is
    /// refreshed in place, and its details are redrawn without reloading the log because live text
    /// arrives through OnRunOutput.
    /// </summary>
    private void OnRunChanged(object? sender, TrainingRunDto? run)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (run is null || Runs.All(r => r.Run != run))
            {
                RefreshRuns();
            }
            else
            {
                Runs.First(r => r.Run == run).Refresh();
                if (SelectedRun?.Run == run)
                {
                    ShowSelected(reloadLog: false);
                }
            }

            QueuePlan();
        });
    }

    private void OnRunOutput(object? sender, (TrainingRunDto Run, string Text) e)
    {
        // Output of runs that are not selected is dropped here, and it appears when that run is
        // selected and its log file is read.
        if (SelectedRun?.Run == e.Run)
        {
            RunConsole.Write(e.Text);
        }
    }

    /// <summary>
    /// Fills the header, detail text, history, metric rows and button flags for the selected run.
    /// It re-reads the log file only when reloadLog is true.
    /// </summary>
    private void ShowSelected(bool reloadLog)
    {
        var run = SelectedRun?.Run;

        SelectedMetrics.Clear();
        if (run is null)
        {
            RunHeader = "No runs yet";
            RunDetail = string.Empty;
            SelectedHistory.Clear();
            RunConsole.Clear();
            CanResumeSelected = CanInstallSelected = IsSelectedRunActive = false;
            return;
        }

        // The current epoch is the highest recorded epoch, or 0 with no history. For example,
        // epoch 12 of 50 gives RunProgress 24.
        var currentEpoch = run.History.OrderBy(h => h.Epoch).LastOrDefault()?.Epoch ?? 0;
        RunProgress = run.Epochs > 0 ? 100d * currentEpoch / run.Epochs : 0d;
        // The format shows hours and minutes, so 5400 seconds reads "1:30".
        var eta = run.EtaSeconds is { } s ? $" · about {TimeSpan.FromSeconds(s):h\\:mm} left" : string.Empty;
        RunHeader = $"{run.OutputModelName} - {run.State}" +
                    (run.Phase is not null && run.State == TrainingRunState.Running ? $" ({run.Phase})" : string.Empty);
        RunDetail = $"Epoch {currentEpoch}/{run.Epochs}{eta} · {run.DatasetName}: {run.TrainImages} train / " +
                    $"{run.ValidImages} valid / {run.TestImages} test images · {run.Variant} {run.Resolution}px, " +
                    $"batch {run.BatchSize}×{run.GradAccumSteps}" +
                    (run.Environment is null ? string.Empty : " · " + run.Environment) +
                    (run.Error is null ? string.Empty : "\nError: " + run.Error) +
                    (run.Warnings.Count == 0 ? string.Empty : "\n" + string.Join("\n", run.Warnings.TakeLast(3))) +
                    (run.InstalledModelDir is null ? string.Empty : "\nInstalled: " + run.InstalledModelDir);

        // History is rebuilt only when the count differs or a reload is forced, so entries
        // replaced at the same count are not re-read.
        if (SelectedHistory.Count != run.History.Count || reloadLog)
        {
            SelectedHistory.Clear();
            foreach (var epoch in run.History.OrderBy(h => h.Epoch))
            {
                SelectedHistory.Add(epoch);
            }

            HistoryVersion++;
        }

        // The comparison column stays empty unless a different run object is chosen for
        // comparison.
        var other = CompareRun?.Run is { } c && !ReferenceEquals(c, run) ? c : null;
        // The best epoch is the one with the highest Map, and entries without Map are ignored. On
        // a tie, the stable sort keeps the earlier entry in History.
        var best = run.History.Where(h => h.Map is not null).OrderByDescending(h => h.Map).FirstOrDefault();
        var bestOther = other?.History.Where(h => h.Map is not null).OrderByDescending(h => h.Map).FirstOrDefault();

        // Formats with three decimals in the current culture, so 0.41237 gives "0.412", and null
        // gives "-".
        static string F(double? v) => v?.ToString("0.000") ?? "-";

        SelectedMetrics.Add(new MetricRow("Best epoch", best?.Epoch.ToString() ?? "-",
            other is null ? string.Empty : bestOther?.Epoch.ToString() ?? "-"));
        SelectedMetrics.Add(new MetricRow("mAP 50:95", F(best?.Map), other is null ? string.Empty : F(bestOther?.Map)));
        SelectedMetrics.Add(new MetricRow("mAP 50", F(best?.Map50), other is null ? string.Empty : F(bestOther?.Map50)));
        SelectedMetrics.Add(new MetricRow("Precision", F(best?.Precision), other is null ? string.Empty : F(bestOther?.Precision)));
        SelectedMetrics.Add(new MetricRow("Recall", F(best?.Recall), other is null ? string.Empty : F(bestOther?.Recall)));
        // Uses the union of class names from both runs, so a class present in only one run still
        // gets a row, with GetValueOrDefault supplying the other side.
        foreach (var name in run.PerClassAp.Keys.Union(other?.PerClassAp.Keys ?? Enumerable.Empty<string>()))
        {
            SelectedMetrics.Add(new MetricRow("AP " + name, F(run.PerClassAp.GetValueOrDefault(name)),
                other is null ? string.Empty : F(other.PerClassAp.GetValueOrDefault(name))));
        }

        // The caution row appears only for the same dataset Id with differing snapshot hashes.
        if (other is not null && other.SnapshotHash != run.SnapshotHash && other.DatasetId == run.DatasetId)
        {
            SelectedMetrics.Add(new MetricRow("Note", "trained on a different snapshot of the dataset", "compare with care"));
        }

        if (reloadLog)
        {
            RunConsole.Clear();
            try
            {
                var path = _runs.LogFile(run);
                if (File.Exists(path))
                {
                    // FileShare.ReadWrite allows reading while the trainer still has the log open
                    // for writing.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // Only the last 4 MiB is shown, and after the seek the text may begin partway
                    // through a line.
                    if (stream.Length > 4 * 1024 * 1024)
                    {
                        stream.Seek(-4 * 1024 * 1024, SeekOrigin.End);
                        RunConsole.WriteLine("… earlier output omitted - the full log is " + _runs.LogFile(run), "\u001B[2;37m");
                    }

                    using var reader = new StreamReader(stream);
                    RunConsole.Write(reader.ReadToEnd());
                }
                else
                {
                    RunConsole.WriteLine("No output yet.", "\u001B[2;37m");
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex, "Could not read run log");
            }
        }

        IsSelectedRunActive = ReferenceEquals(_runs.ActiveRun, run);
        // Resume needs both the service's CanResume and a ready environment.
        CanResumeSelected = _runs.CanResume(run) && _env.IsReady;
        // Install is offered for completed runs that were never installed or whose install folder
        // no longer exists.
        CanInstallSelected = run.State == TrainingRunState.Completed &&
                             (run.InstalledModelDir is null || !Directory.Exists(run.InstalledModelDir));
    }

    partial void OnSelectedRunChanged(TrainingRunItemViewModel? value)
    {
        ShowSelected(reloadLog: true);
    }

    partial void OnCompareRunChanged(TrainingRunItemViewModel? value)
    {
        // Changing the comparison recomputes the metrics but leaves the log as it is.
        ShowSelected(reloadLog: false);
    }

    [RelayCommand]
    private Task CancelRun()
    {
        return _runs.CancelAsync();
    }

    [RelayCommand]
    private void ResumeRun()
    {
        var run = SelectedRun?.Run;
        // CanResume is checked again because the command can be invoked without reading
        // CanResumeSelected.
        if (run is not null && _runs.CanResume(run))
        {
            StatusText = _runs.Start(run, resume: true)
                ? $"Resuming '{run.OutputModelName}'…"
                : "Could not resume.";
        }
    }

    [RelayCommand]
    private async Task InstallRun()
    {
        var run = SelectedRun?.Run;
        if (run is null)
        {
            return;
        }

        try
        {
            // Install runs on the thread pool and returns the model folder, and any failure
            // message goes to StatusText.
            var dir = await Task.Run(() => _runs.Install(run));
            StatusText = $"Installed as {Path.GetFileName(dir)} - pick it in an object-detection trigger's model " +
                         "list. Its TensorRT engine is built the first time it is used (or from the Models tab).";
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }

        // The redraw updates the installed line and CanInstallSelected after success or failure.
        ShowSelected(reloadLog: false);
    }

    [RelayCommand]
    private async Task DeleteRun()
    {
        var run = SelectedRun?.Run;
        // The active run cannot be deleted, and the command then returns without a message.
        if (run is null || ReferenceEquals(_runs.ActiveRun, run))
        {
            return;
        }

        if (await _dialogService.ShowConfirmAsync("Delete run",
                $"Delete run '{run.OutputModelName}' with its checkpoints and log? An installed model stays installed.",
                "Delete", "Cancel"))
        {
            _runs.Delete(run);
        }
    }

    [RelayCommand]
    private void OpenRunFolder()
    {
        var run = SelectedRun?.Run;
        if (run is not null && Directory.Exists(_runs.RunDir(run)))
        {
            // Opens the run folder with explorer.exe, which exists only on Windows.
            Process.Start(new ProcessStartInfo("explorer.exe", _runs.RunDir(run)) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Removes the three handlers added in the constructor. It does not cancel an install in
    /// progress.
    /// </summary>
    public void Dispose()
    {
        _env.StatusChanged -= OnEnvStatusChanged;
        _runs.RunChanged -= OnRunChanged;
        _runs.Output -= OnRunOutput;
    }

    #endregion
}
