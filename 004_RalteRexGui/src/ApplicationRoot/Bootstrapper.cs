/*
 * Builds the application's dependency-injection container with Autofac and returns its root view
 * model. Types marked SingleInstance are shared across every consumer, and the rest get a fresh
 * object on each resolve. Subclasses of the trigger and action base types are picked up by
 * predicate instead of one by one. Plugin services are added through the same builder before the
 * container is built. The whole object graph hangs off the single resolved AppViewModel.
 */
using Autofac;
using RalteRex.Gstreamer.Devices;
using RalteRex.Common.Actions;
using RalteRex.Common.Logging;
using RalteRex.Gui.Actions.AiChat;
using RalteRex.Gui.Actions.Model;
using RalteRex.Gui.Actions.Services;
using RalteRex.Gui.Actions.ViewModels;
using RalteRex.Gui.ApplicationRoot.Pages;
using RalteRex.Gui.CameraSet;
using RalteRex.Gui.Configuration.Services;
using RalteRex.Gui.ViewModels;
using RalteRex.Gui.EditCameras.ViewModels;
using RalteRex.Gui.Events;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.AddCamera.ViewModels;
using RalteRex.Gui.Services;
using RalteRex.Gui.Logging;
using RalteRex.CommonPlugins;
using RalteRex.Common.Plugin;
using RalteRex.Common.Services;
using RalteRex.Gui.LiveCamera.StreamSources;
using RalteRex.Gui.Training.Datasets;
using RalteRex.Gui.Training.Inference;
using RalteRex.Gui.Training.Runs;
using RalteRex.Gui.Training.ViewModels;
using RalteRex.Gui.Remote;

namespace RalteRex.Gui.ApplicationRoot;

internal static class Bootstrapper
{
    /// <summary>
    /// Must run once. Each call builds a separate container with its own set of singletons.
    /// </summary>
    public static AppViewModel Build()
    {
        var b = new ContainerBuilder();

        // ViewModels — singleton roots
        b.RegisterType<AppViewModel>().SingleInstance();
        b.RegisterType<MainWindowViewModel>().SingleInstance();
        // Without a lifetime call, Autofac defaults to instance-per-dependency, so every consumer
        // that resolves this type gets a new object.
        b.RegisterType<ModelSelectionViewModel>();
        b.RegisterType<GridCameraSetViewModel>();
        b.RegisterType<LiveCameraViewModel>();
        b.RegisterType<CameraSelectedViewModel>();
        b.RegisterType<PolygonEditViewModel>();
        b.RegisterType<DetectionAreaEditViewModel>();
        b.RegisterType<PipelineChatViewModel>();
        // A single shared service, so every transient PipelineChatViewModel resolved from this
        // container talks to the same instance.
        b.RegisterType<PipelineChatService>().SingleInstance();

        // ViewModels — per-instance
        b.RegisterType<LiveCameraPageViewModel>();
        b.RegisterType<SettingsPageViewModel>();
        b.RegisterType<EditCamerasPageViewModel>();
        b.RegisterType<CameraEventLogPageViewModel>();
        b.RegisterType<TrainingPageViewModel>();
        b.RegisterType<CameraActionItemViewModel>();
        b.RegisterType<EditCameraListViewModel>();
        b.RegisterType<EditCameraItemViewModel>();
        b.RegisterType<AddCameraDialogViewModel>();

        // Services
        b.RegisterType<ActionsRunnerService>().SingleInstance();
        b.RegisterType<CameraActionItemModel>();
        b.RegisterType<ActionsResolver>().SingleInstance();
        b.RegisterType<EventLogService>().SingleInstance();
        b.RegisterType<VideoPreviewViewModel>();
        // Resolves any concrete class whose direct base type is TriggerBaseModel without listing
        // it here. The check compares BaseType exactly, so a class that derives through an
        // intermediate subclass is not matched.
        b.RegisterSource(new Autofac.Features.ResolveAnything.AnyConcreteTypeNotAlreadyRegisteredSource(type => type.BaseType == typeof(TriggerBaseModel)));
        b.RegisterSource(new Autofac.Features.ResolveAnything.AnyConcreteTypeNotAlreadyRegisteredSource(type => type.BaseType == typeof(TriggerViewModelBase)));
        b.RegisterSource(new Autofac.Features.ResolveAnything.AnyConcreteTypeNotAlreadyRegisteredSource(type => type.BaseType == typeof(ActionViewModelBase)));
        b.RegisterSource(new Autofac.Features.ResolveAnything.AnyConcreteTypeNotAlreadyRegisteredSource(type => type.BaseType == typeof(ActionBaseModel)));
        b.RegisterSource(new Autofac.Features.ResolveAnything.AnyConcreteTypeNotAlreadyRegisteredSource(type => type.BaseType == typeof(ActionViewModelBase)));
        b.RegisterType<CameraListViewModelProvider>().SingleInstance();
        b.RegisterType<DetectionModelProvider>().SingleInstance();
        b.RegisterType<DatasetRepository>().SingleInstance();
        b.RegisterType<DatasetIntakeService>().SingleInstance();
        b.RegisterType<TrainingEnvService>().SingleInstance();
        b.RegisterType<TrainingRunService>().SingleInstance();
        b.RegisterType<StillImageDetector>().SingleInstance();
        b.RegisterType<AutoLabelService>().SingleInstance();
        b.RegisterType<TrainingRunsViewModel>();
        b.RegisterType<TrainedModelsViewModel>();
        b.RegisterType<PhotoBrowserViewModel>();
        b.RegisterType<GpuResetMonitor>().SingleInstance();
        b.RegisterType<ConfigService>().SingleInstance();
        b.RegisterType<CameraConfigService>().SingleInstance();
        b.RegisterType<CameraListProvider>().SingleInstance();
        b.RegisterType<DetectionStyleService>().SingleInstance();
        b.RegisterType<VideoFitService>().SingleInstance();
        b.RegisterType<AppAppearanceService>().SingleInstance();
        // With As, the type is exposed only under the interface, so consumers must ask for
        // IAudioAlertService rather than the concrete class. The same holds for the other As
        // registrations below.
        b.RegisterType<AudioAlertService>().As<IAudioAlertService>().SingleInstance();
        b.RegisterType<CameraRepository>().SingleInstance();
        b.RegisterType<StreamSourceService>().SingleInstance();
        b.RegisterType<UsbCameraDeviceService>().SingleInstance();
        b.RegisterType<PluginsService>().SingleInstance();
        b.RegisterType<RemoteSnapshotService>().SingleInstance();
        b.RegisterType<RemoteCameraHost>().SingleInstance();
        b.RegisterType<RemoteAccessController>().SingleInstance();
        b.RegisterType<RemoteAccessSettingsViewModel>().SingleInstance();
        b.RegisterType<ProcessRunnerService>().As<IProcessRunnerService>().SingleInstance();
        // The adapter writes plugin registrations into this same builder, so it must run before
        // Build. By Autofac's default, a service registered later here overrides one the plugins
        // registered for the same type.
        var serviceRegistry = new AutofacPluginServiceRegistry(b);
        var commonPlugins = new CommonPluginServices();
        commonPlugins.RegisterServices(serviceRegistry);

        b.RegisterType<ExternalPlayerLauncherService>().As<IExternalPlayerLauncherService>().SingleInstance();
        b.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
        b.RegisterType<VideoViewProviderFactory>().SingleInstance();
        // The existing log buffer object is handed out as is rather than being constructed by the
        // container.
        b.RegisterInstance(AppLog.Buffer).SingleInstance();
        b.RegisterType<LogWindowService>().SingleInstance();

        // Models
        b.RegisterType<AppModel>().SingleInstance();
        // Explicitly transient, so each view model that depends on this model receives its own
        // copy.
        b.RegisterType<GridCameraSetModel>().InstancePerDependency();
        b.RegisterType<LiveCameraModel>().InstancePerDependency();

        // Resolving the singleton root constructs its whole dependency graph at this point.
        return b.Build().Resolve<AppViewModel>();
    }
}
