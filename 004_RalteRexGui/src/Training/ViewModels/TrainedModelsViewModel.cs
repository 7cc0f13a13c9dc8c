/*
 * Shows the detection models that DetectionModelProvider reports as cards, with trained-here
 * models first, and lets the user open a model's folder, build its TensorRT engine or delete it.
 * ModelItemViewModel wraps one DetectionModel and works out its display text once, at
 * construction, reading training.json only for models trained here. TrainedModelsViewModel
 * rebuilds its Models collection on the UI thread whenever the provider raises ModelsChanged, and
 * restores the selection by name. An engine build goes through StillImageDetector.LoadAsync and
 * releases the detector afterwards. A model counts as having an engine when a .tfengine file sits
 * beside its ONNX file.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Models.ObjectDetection;
using RalteRex.Common.Services;
using RalteRex.Gui.Services;
using RalteRex.Gui.Training.Inference;
using RalteRex.Gui.Training.Runs;
using NLog;

namespace RalteRex.Gui.Training.ViewModels
{
    /// <summary>
    /// A detection model with the training details the card shows.
    /// </summary>
    public partial class ModelItemViewModel : ObservableObject
    {
        public ModelItemViewModel(DetectionModel model)
        {
            Model = model;
            // GetDirectoryName can return null for a root path; falling back to an empty string
            // keeps Folder non-null, so Directory.Exists in OpenFolder simply fails.
            Folder = Path.GetDirectoryName(model.OnnxPath) ?? string.Empty;
            IsTrainedHere = DetectionModelProvider.IsTrainedHere(model);
            // The engine file is the full ONNX path with ".tfengine" appended, e.g. model.onnx
            // becomes model.onnx.tfengine; BuildEngine repeats the same check.
            HasEngine = File.Exists(model.OnnxPath + ".tfengine");
            Origin = "external";

            // External models keep Origin "external" and never read training.json.
            if (!IsTrainedHere)
            {
                return;
            }

            try
            {
                var json = File.ReadAllText(Path.Combine(Folder, "training.json"));
                var run = JsonSerializer.Deserialize<TrainingRunDto>(json, TrainingRunDto.JsonOptions);
                // Only history entries with a mAP50 value qualify, ranked by Map descending; if
                // none qualify, best is null and the mAP50 suffix is dropped.
                var best = run?.History
                    .Where(h => h.Map50.HasValue)
                    .OrderByDescending(h => h.Map)
                    .FirstOrDefault();
                // A null deserialization result, such as JSON "null", gives the plain label;
                // otherwise it reads like "trained here from 'set' (variant, local date), mAP50
                // 0.812".
                Origin = run == null
                    ? "trained here"
                    : $"trained here from '{run.DatasetName}' ({run.Variant}, {run.CreatedUtc.ToLocalTime():yyyy-MM-dd})"
                      + (best != null ? $", mAP50 {best.Map50:0.000}" : string.Empty);
            }
            catch
            {
                // A missing or unreadable training.json, or bad JSON, falls back to the plain
                // label instead of failing the card.
                Origin = "trained here";
            }
        }

        public DetectionModel Model { get; }

        public string Name => Model.Name;
        public string Folder { get; }
        public bool IsTrainedHere { get; }
        public string Origin { get; }

        /// <summary>
        /// Up to six labels are listed by name; seven or more collapse to a count, e.g. "7
        /// classes".
        /// </summary>
        public string Classes => Model.Labels.Length > 6
            ? $"{Model.Labels.Length} classes"
            : string.Join(", ", Model.Labels);

        public string Input => $"{Model.InputSize.Width}x{Model.InputSize.Height}";

        [ObservableProperty]
        private bool _hasEngine;

        public string EngineText => HasEngine ? "TensorRT engine built" : "no engine yet";

        /// <summary>
        /// EngineText is computed, so its change must be raised by hand whenever the generated
        /// HasEngine setter changes the value.
        /// </summary>
        partial void OnHasEngineChanged(bool value)
        {
            OnPropertyChanged(nameof(EngineText));
        }
    }

    public partial class TrainedModelsViewModel : ObservableObject, IDisposable
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public ObservableCollection<ModelItemViewModel> Models { get; } = new();

        private readonly DetectionModelProvider _provider;
        private readonly StillImageDetector _detector;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Cancellation source of the latest build; CancelBuild and Dispose cancel through it.
        /// </summary>
        private CancellationTokenSource? _buildCts;

        [ObservableProperty]
        private ModelItemViewModel? _selectedModel;

        [ObservableProperty]
        private bool _isBuilding;

        [ObservableProperty]
        private double _buildProgress;

        [ObservableProperty]
        private string _statusText = string.Empty;

        public TrainedModelsViewModel(
            DetectionModelProvider provider,
            StillImageDetector detector,
            IDialogService dialogService)
        {
            _provider = provider;
            _detector = detector;
            _dialogService = dialogService;
            _provider.ModelsChanged += OnModelsChanged;
            Refresh();
        }

        private void OnModelsChanged(object? sender, EventArgs e)
        {
            // ModelsChanged may be raised off the UI thread; posting keeps changes to the bound
            // Models collection on the UI thread.
            Dispatcher.UIThread.Post(Refresh);
        }

        [RelayCommand]
        private void Refresh()
        {
            // The selection is kept by name because every refresh creates new item instances.
            var selected = SelectedModel?.Name;
            Models.Clear();
            // Sorting the bool descending puts trained-here models (true) before external ones,
            // each group ordered by name.
            foreach (var model in _provider.AvailableDetectionModels
                         .OrderByDescending(DetectionModelProvider.IsTrainedHere)
                         .ThenBy(m => m.Name))
            {
                Models.Add(new ModelItemViewModel(model));
            }

            // If the previously selected model has gone, the selection becomes null.
            SelectedModel = Models.FirstOrDefault(m => m.Name == selected);
        }

        [RelayCommand]
        private void OpenFolder()
        {
            if (SelectedModel is { } m && Directory.Exists(m.Folder))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", m.Folder) { UseShellExecute = true });
            }
        }

        [RelayCommand]
        private async Task BuildEngine()
        {
            // The IsBuilding guard stops a second build from starting while one is still running.
            if (SelectedModel is not { } item || IsBuilding)
            {
                return;
            }

            IsBuilding = true;
            BuildProgress = 0;
            StatusText = $"Building the TensorRT engine for {item.Name} - this can take several minutes and uses the GPU…";
            _buildCts = new CancellationTokenSource();
            try
            {
                // The Progress created here captures the UI synchronization context, so reports
                // that set BuildProgress are posted back to it.
                await _detector.LoadAsync(
                    item.Model,
                    new Progress<int>(p => BuildProgress = p),
                    _buildCts.Token);
                // The file is checked again because a load can finish without leaving an engine,
                // and the status text tells the two outcomes apart.
                item.HasEngine = File.Exists(item.Model.OnnxPath + ".tfengine");
                StatusText = item.HasEngine ? $"Engine ready for {item.Name}." : $"{item.Name} loaded.";
            }
            catch (OperationCanceledException)
            {
                StatusText = "Cancelled.";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Engine build failed for {0}", item.Name);
                StatusText = $"Failed: {ex.Message}";
            }
            finally
            {
                // Runs after success, cancellation or failure, so the detector does not stay
                // loaded and building is enabled again.
                _detector.Release();
                IsBuilding = false;
            }
        }

        [RelayCommand]
        private void CancelBuild() => _buildCts?.Cancel();

        [RelayCommand]
        private async Task Delete()
        {
            if (SelectedModel is not { } item)
            {
                return;
            }

            // The warning differs by origin, because only trained-here models keep a training run
            // to reinstall from.
            var confirmed = await _dialogService.ShowConfirmAsync(
                "Delete model",
                $"Delete '{item.Name}' ({item.Folder})?\n\nObject-detection triggers that use it will stop detecting until you pick another model. "
                + (item.IsTrainedHere
                    ? "Its training run is kept, so it can be installed again."
                    : "This model was not trained here - it cannot be restored from RalteRex."),
                "Delete",
                "Cancel");
            if (!confirmed)
            {
                return;
            }

            try
            {
                // The recursive delete removes the whole model folder, ONNX and engine files
                // included; the provider refresh then updates the list.
                Directory.Delete(item.Folder, true);
                _provider.Refresh();
                StatusText = $"Deleted {item.Name}.";
            }
            catch (Exception ex)
            {
                // On failure the provider is not refreshed; the user only sees the message.
                StatusText = $"Could not delete - it may be in use by a camera: {ex.Message}";
            }
        }

        public void Dispose()
        {
            // Unhooking stops the provider's event from holding this view model and from posting
            // refreshes after disposal.
            _provider.ModelsChanged -= OnModelsChanged;
            _buildCts?.Cancel();
        }
    }
}
