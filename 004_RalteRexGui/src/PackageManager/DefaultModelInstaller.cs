namespace RalteRex.Gui.PackageManager;

using Avalonia.Threading;
using RalteRex.Common.Helpers;
using RalteRex.Common.Services;
using NLog;

/// Installs a default detection model (a RF-DETR-Base instance segmentation checkpoint converted to ONNX
/// with the transitional shape-independent recipe, hosted on the project's download CDN) the first time the
/// app starts with no detection model installed, so detection works out of the box. The model ships at a
/// fixed 560x560 input resolution, suited to detecting large objects (people included) rather than the base
/// model's 384x384 default.
public static class DefaultModelInstaller
{
	private static readonly NLog.ILogger Log = LogManager.GetCurrentClassLogger();

	private const string Url = "https://download.ralterex.example/rf-detr-base-560-1.tar.zst";
	private const string Sha256 = "1d0d1ee951d3ca3345ff33d56fe471e3d44be5f7a15fae47345a38f0f20dd0dd";
	private const string FolderName = "rf_detr_Base_560x560";

	public static void InstallIfNoModels(DetectionModelProvider provider)
	{
		// Any installed model, even one that is not the default, skips the install.
		if (provider.AvailableDetectionModels.Count > 0)
			return;

		// Runs off the caller's thread and is not awaited; failures are only logged, so startup
		// never waits on or fails from the download.
		_ = Task.Run(async () =>
		{
			try
			{
				Log.Info("No detection model installed - downloading the default one ({0})", Url);
				await new PackageDownloader().DownloadAndInstallAsync(
					Url,
					Sha256,
					Path.Combine(EnvHelper.GetModelsPath(), FolderName));

				Log.Info("Default detection model installed");
				// The provider is refreshed on the UI thread so the new model shows up without a
				// restart.
				Dispatcher.UIThread.Post(provider.Refresh);
			}
			catch (Exception ex)
			{
				Log.Warn("Could not install the default detection model: {0}", ex.Message);
			}
		});
	}
}
