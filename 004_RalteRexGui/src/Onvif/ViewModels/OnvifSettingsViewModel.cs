/*
 * Reads and writes one live camera's ONVIF settings for a floating popup. The constructor takes
 * the host and credentials from the camera's stream URI and starts ConnectAsync. ConnectAsync
 * finds the device, opens a client, and loads device info, clock, encoders, image settings and
 * audio in that order. It then starts a one-second timer that copies the player's measured values
 * into the encoder rows. Every operation that talks to the camera runs through RunAsync, which
 * sets the busy state and turns failures into ErrorText. Encoder writes take two steps, Apply and
 * then ConfirmApplyAsync, and FinishWriteAsync reads the result back. Dispose cancels pending work
 * and releases the client, the imaging section and the timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Gui.Controls;
using RalteRex.Gui.LiveCamera;
using RalteRex.Gui.LiveCamera.Capture;
using RalteRex.Gui.LiveCamera.ViewModels;
using RalteRex.Gui.Onvif.Messages;
using RalteRex.Gui.Settings.ViewModels;
using RalteRex.Helpers;
using NLog;
using SharpOnvifCommon.Onvif;

namespace RalteRex.Gui.Onvif.ViewModels
{
    /// <summary>
    /// ONVIF settings popup for one camera: device details, clock, video encoders, image settings, audio and
    /// reboot.
    /// </summary>
    public partial class OnvifSettingsViewModel : ObservableObject, IFloatingPopupViewModel, IDisposable
    {
        /// <summary>
        /// One logger for all instances; failures are logged here as well as shown in the popup.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// One source for the popup's whole lifetime, whose token is passed to every RunAsync
        /// action. It is cancelled only in Dispose, so closing the popup aborts calls still in
        /// flight.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly LiveCameraModel _camera;
        /// <summary>
        /// Replaced on each connect and set to null after a reboot; the commands other than Connect
        /// use it without a null check.
        /// </summary>
        private OnvifCameraClient _client;
        private DispatcherTimer _measureTimer;
        /// <summary>
        /// Null when the stream URI is not an absolute URI, in which case ConnectAsync only sets
        /// ErrorText.
        /// </summary>
        private readonly string _host;

        // Audio of the profile the camera stream comes from; the last known tokens are kept for switching
        // audio back on.
        private OnvifAudio _audio;
        /// <summary>
        /// Updated only when the camera reports a source or encoder, so after audio is switched off
        /// the last seen tokens can still be handed to SetAudioAsync to switch it back on.
        /// </summary>
        private string _audioSourceToken;
        private string _audioEncoderToken;

        /// <summary>
        /// True while RunAsync runs; it is one of the inputs of CanEdit.
        /// </summary>
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private bool _isConnected;
        [ObservableProperty] private string _statusText = "";
        [ObservableProperty] private string _errorText = "";
        [ObservableProperty] private string _deviceText = "";
        [ObservableProperty] private string _clockText = "";
        /// <summary>
        /// Set by LoadClockAsync when the camera is 1.5 s or more away from this PC.
        /// </summary>
        [ObservableProperty] private bool _clockIsOff;
        /// <summary>
        /// Default server; LoadClockAsync replaces it with the camera's first NTP server whenever
        /// the camera reports one.
        /// </summary>
        [ObservableProperty] private string _ntpServer = "pool.ntp.org";
        [ObservableProperty] private bool _hasEncoders;
        [ObservableProperty] private string _encoderNote = "";

        public ObservableCollection<OnvifEncoderViewModel> Encoders { get; } = new();

        [ObservableProperty] private OnvifEncoderViewModel _selectedEncoder;

        /// <summary>Image settings section (null when the camera has no ONVIF Imaging service).</summary>
        [ObservableProperty] private OnvifImagingViewModel _imaging;
        [ObservableProperty] private string _imagingNote = "";

        /// <summary>Audio section.</summary>
        [ObservableProperty] private bool _hasAudioSection;
        /// <summary>
        /// True only when a matching profile was found and the camera reports audio; it also
        /// decides whether AudioStreamText is filled.
        /// </summary>
        [ObservableProperty] private bool _canToggleAudio;
        /// <summary>State of the audio the camera sends in the stream RalteRex opens.</summary>
        [ObservableProperty] private string _audioText = "";
        /// <summary>Whether the stream RalteRex actually receives carries audio - the player's own readout.</summary>
        [ObservableProperty] private string _audioStreamText = "";
        [ObservableProperty] private string _audioButtonText = "";
        [ObservableProperty] private bool _isConfirmingAudio;
        [ObservableProperty] private string _audioConfirmText = "";

        /// <summary>
        /// Encoder-write confirmation; while it is shown, CanEdit is false.
        /// </summary>
        [ObservableProperty] private bool _isConfirming;
        [ObservableProperty] private string _confirmText = "";

        [ObservableProperty] private bool _isConfirmingReboot;

        /// <summary>Result of the last write: which settings the camera kept, which it dropped, etc.</summary>
        [ObservableProperty] private string _resultText = "";
        /// <summary>True after a successful write, as long as there is something to undo.</summary>
        [ObservableProperty] private bool _canUndo;
        /// <summary>
        /// Original configurations of the encoders the last write actually reached. Each write
        /// replaces the list, and a completed undo empties it.
        /// </summary>
        private List<VideoEncoder2Configuration> _undoConfigurations = new();

        // Popup geometry.
        [ObservableProperty] private double _popupX = 60;
        [ObservableProperty] private double _popupY = 40;
        [ObservableProperty] private double _popupWidth = 440;
        [ObservableProperty] private double _popupHeight = 560;
        /// <summary>
        /// Raised only by the Close command.
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>Username for the camera's ONVIF service.</summary>
        [ObservableProperty] private string _username = "";
        /// <summary>Password for the camera's ONVIF service.</summary>
        [ObservableProperty] private string _password = "";

        /// <summary>
        /// Connection starts right away, so the popup fills in by itself once it is created.
        /// </summary>
        public OnvifSettingsViewModel(LiveCameraModel camera)
        {
            _camera = camera;

            if (Uri.TryCreate(camera.StreamUri, UriKind.Absolute, out var uri))
            {
                _host = uri.Host;
                // Splitting at the first colon only keeps colons inside the password, so user info
                // "user:pa:ss" gives the username "user" and the password "pa:ss".
                var userInfo = uri.UserInfo.Split(':', 2);
                // Unescaping turns percent-encoded characters in the URI back into the literal
                // username and password.
                Username = Uri.UnescapeDataString(userInfo[0]);
                Password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : "";
            }

            _ = ConnectAsync(); // ConnectAsync swallows all exceptions
        }

        /// <summary>
        /// The settings are only offered for RTSP cameras. Whether the device behind the address actually speaks
        /// ONVIF is only known once connected (see <see cref="ConnectAsync"/>).
        /// </summary>
        public static bool IsAvailableFor(string streamUri) =>
            streamUri != null && (streamUri.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase) ||
                                  streamUri.StartsWith("rtsps://", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// As a command it can be run again, for instance after the username or password is edited;
        /// each run replaces the previous client.
        /// </summary>
        [RelayCommand]
        private async Task ConnectAsync()
        {
            if (_host == null)
            {
                ErrorText = "This camera's address is not a URL, so there is no ONVIF device to talk to.";
                return;
            }

            await RunAsync("Looking for the camera's ONVIF service…", async token =>
            {
                // The old client is released before the new connection, and IsConnected stays
                // false until device info has been read.
                _client?.Dispose();
                _client = null;
                IsConnected = false;

                // A null result from the detector becomes an exception, and RunAsync shows its
                // message in ErrorText.
                var deviceUri = await OnvifDetector.SupportsOnvifAsync(_host, token)
                    ?? throw new InvalidOperationException(
                        $"No ONVIF service answered on {_host} (tried the usual ports).");

                StatusText = $"Connecting to {deviceUri}…";
                _client = await OnvifCameraClient.ConnectAsync(deviceUri, Username, Password, token);

                var info = await _client.GetDeviceInfoAsync(token);
                DeviceText = $"{info.Manufacturer} {info.Model} · firmware {info.Firmware} · serial {info.Serial}";

                // Clock and encoder loading let their exceptions escape and abort the rest of the
                // sequence. Imaging and audio catch their own errors, so a failure there still
                // lets the later steps and the timer start.
                IsConnected = true;
                await LoadClockAsync(token);
                await LoadEncodersAsync(token);
                await LoadImagingAsync(token);
                await LoadAudioAsync(token);
                StartMeasuring();
            });
        }

        /// <summary>
        /// Turns the camera's offset from this PC into text; a non-negative offset counts as ahead.
        /// For −2.34 s the magnitude is 2.34, ClockIsOff becomes true and the text reads "2.3 s
        /// behind this PC". For 1.2 s the text reads "1.2 s ahead" but ClockIsOff stays false, and
        /// below 1 s it reports a match.
        /// </summary>
        private async Task LoadClockAsync(System.Threading.CancellationToken token)
        {
            var time = await _client.GetTimeAsync(token);

            var offset = time.OffsetFromPc;
            var ahead = offset >= TimeSpan.Zero ? "ahead of" : "behind";
            var magnitude = offset.Duration();
            ClockIsOff = magnitude >= TimeSpan.FromSeconds(1.5);
            var difference = magnitude < TimeSpan.FromSeconds(1)
                ? "matches this PC (within ±0.5 s)"
                : $"{magnitude.TotalSeconds:0.#} s {ahead} this PC (±0.5 s)";

            var source = time.IsNtp
                ? "NTP" + (time.NtpFromDhcp ? " (from DHCP)" : "") + ": " +
                  (time.NtpServers.Count > 0 ? string.Join(", ", time.NtpServers) : "no server")
                : "set manually";
            ClockText = $"Camera clock {difference} · {source}" +
                        (string.IsNullOrEmpty(time.TimeZone) ? "" : $" · TZ {time.TimeZone}");

            // This overwrites anything typed into the NTP field, including after SyncClockAsync or
            // UseNtpAsync reload the clock.
            if (time.NtpServers.Count > 0)
                NtpServer = time.NtpServers[0];
        }

        private async Task LoadEncodersAsync(System.Threading.CancellationToken token)
        {
            // The selected token is remembered so the same encoder is selected again after a
            // reload; if it is gone, the stream RalteRex plays is picked, then the first one.
            var selectedToken = SelectedEncoder?.Token;
            // Selection is cleared before the list, so it never points at a removed row.
            SelectedEncoder = null;
            Encoders.Clear();

            // With no media service, the list stays empty and the previous selection is dropped.
            if (!_client.SupportsEncoderSettings)
            {
                HasEncoders = false;
                EncoderNote = "This camera has no ONVIF media service, so its encoder settings cannot be edited here.";
                return;
            }

            // The stream URI is passed along so each returned setting can carry
            // IsUsedByThisCamera, which drives the ordering, the default selection and the note
            // below.
            var settings = await _client.GetEncoderSettingsAsync(_camera.StreamUri, token);
            // Encoders feeding RalteRex's own stream are listed first.
            foreach (var setting in settings.OrderByDescending(s => s.IsUsedByThisCamera))
                Encoders.Add(new OnvifEncoderViewModel(setting));
            // Names are assigned over the whole collection, so this runs only after every row is
            // added.
            OnvifEncoderViewModel.AssignFriendlyNames(Encoders);

            HasEncoders = Encoders.Count > 0;
            SelectedEncoder = Encoders.FirstOrDefault(e => e.Token == selectedToken)
                              ?? Encoders.FirstOrDefault(e => e.IsUsedByThisCamera)
                              ?? Encoders.FirstOrDefault();
            EncoderNote = Encoders.Any(e => e.IsUsedByThisCamera)
                ? ""
                : "None of these streams matched the URL RalteRex plays, so changes may not affect it.";
            // The Media1 remark is appended to any earlier note. Trim removes the leading space
            // when the note was empty, so an empty note becomes "Read through ONVIF Media1 -
            // Media1 cannot select H.265."
            if (_client.EncoderService == "Media1")
            {
                EncoderNote = (EncoderNote + " Read through ONVIF Media1" +
                               (_client.Media2Problem != null ? " because " + _client.Media2Problem : "") +
                               " - Media1 cannot select H.265.").Trim();
            }

            // Filled at once so the new rows do not wait up to a second for the timer.
            RefreshMeasured();
        }

        /// <summary>
        /// The old section is disposed before being replaced, because a reconnect rebuilds it.
        /// </summary>
        private async Task LoadImagingAsync(System.Threading.CancellationToken token)
        {
            Imaging?.Dispose();
            Imaging = null;

            try
            {
                var imaging = await _client.GetImagingAsync(_camera.StreamUri, token);
                // Null from the client means there is no Imaging service, and the section stays
                // null with only the note set.
                if (imaging == null)
                {
                    ImagingNote = "This camera has no ONVIF Imaging service.";
                    return;
                }

                // Copied to a local so the write delegate keeps using the client this section was
                // built with. After a reconnect or reboot, _client changes and this section is
                // disposed or rebuilt.
                var client = _client;
                // The popup-lifetime token goes to the section, so Dispose also cancels its
                // pending work.
                Imaging = new OnvifImagingViewModel(imaging,
                    (source, changes, t) => client.SetImagingAsync(source, changes, t),
                    _camera.CameraName, token);
                ImagingNote = Imaging.HasAnything
                    ? "Changes apply to the picture straight away."
                    : "The camera reports no image settings it lets ONVIF change.";
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                // Failures here land in ImagingNote rather than ErrorText, so the rest of the
                // connect sequence goes on; cancellation is not caught and reaches RunAsync.
                _logger.Warn(ex, "ONVIF: reading image settings of camera '{0}' failed", _camera.CameraName);
                ImagingNote = "Could not read image settings: " + ex.Message;
            }
        }

        private async Task LoadAudioAsync(System.Threading.CancellationToken token)
        {
            try
            {
                var audio = await _client.GetAudioAsync(_camera.StreamUri, token);
                ShowAudio(audio);
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                _logger.Warn(ex, "ONVIF: reading audio of camera '{0}' failed", _camera.CameraName);
                // The section stays visible with the error, but toggling is disabled because the
                // current state is unknown.
                HasAudioSection = true;
                CanToggleAudio = false;
                AudioText = "Could not read the camera's audio settings: " + ex.Message;
            }
        }

        /// <summary>
        /// Scaled uses integer division, so 16000 Hz shows as 16 kHz, 22050 as 22 and 64000 bps as
        /// 64 kbps, while 500 stays 500.
        /// </summary>
        private void ShowAudio(OnvifAudio audio)
        {
            // Values of 1000 and more (Hz, bit per second) are shown in kHz and kbps.
            static int Scaled(int value) => value >= 1000 ? value / 1000 : value;

            // Stored even when null, because AskToggleAudio and ConfirmAudioAsync check it before
            // doing anything.
            _audio = audio;
            HasAudioSection = true;

            if (audio == null)
            {
                CanToggleAudio = false;
                AudioText = "None of the camera's ONVIF profiles matched the stream RalteRex plays.";
                return;
            }

            if (!audio.CameraHasAudio)
            {
                CanToggleAudio = false;
                AudioText = "This camera has no audio (no microphone input).";
                return;
            }

            // Null source or encoder fields keep the earlier tokens instead of erasing them.
            _audioSourceToken = audio.Source?.token ?? _audioSourceToken;
            _audioEncoderToken = audio.Encoder?.token ?? _audioEncoderToken;
            CanToggleAudio = true;
            AudioButtonText = audio.IsOn ? "Turn off…" : "Turn on…";
            // "Partly set up" means the audio is off but the profile has either an encoder or a
            // source.
            AudioText = audio.IsOn
                ? $"On · {audio.Encoder.Encoding} {Scaled(audio.Encoder.SampleRate)} kHz " +
                  $"{Scaled(audio.Encoder.Bitrate)} kbps"
                : (audio.Encoder != null || audio.Source != null)
                    ? "Off (the profile is only partly set up for audio)"
                    : "Off";
        }

        /// <summary>
        /// Only prepares the confirmation text; nothing is sent until ConfirmAudioAsync.
        /// </summary>
        [RelayCommand]
        private void AskToggleAudio()
        {
            if (_audio == null)
                return;

            AudioConfirmText = _audio.IsOn
                ? "Stop the camera sending audio in the stream RalteRex plays? Recordings will have no sound. RalteRex reconnects (a short gap)."
                : "Make the camera send audio in the stream RalteRex plays? RalteRex reconnects (a short gap). " +
                  "Whether RalteRex plays it is a separate setting in the camera's edit dialog.";
            IsConfirmingAudio = true;
        }

        [RelayCommand]
        private void CancelAudio() => IsConfirmingAudio = false;

        /// <summary>
        /// The direction is taken from the audio state captured before the write, so a reload while
        /// waiting cannot flip the request.
        /// </summary>
        [RelayCommand]
        private Task ConfirmAudioAsync()
        {
            IsConfirmingAudio = false;
            var current = _audio;
            if (current == null)
                return Task.CompletedTask;

            var turnOn = !current.IsOn;
            return RunAsync(turnOn ? "Turning the camera's audio on…" : "Turning the camera's audio off…", async token =>
            {
                // Both remembered tokens are passed, which lets switching on work even when the
                // profile currently has no source or encoder.
                await _client.SetAudioAsync(current, turnOn, _audioSourceToken, _audioEncoderToken, token);
                _logger.Info("ONVIF: audio turned {0} on camera '{1}' (profile {2})",
                    turnOn ? "on" : "off", _camera.CameraName, current.ProfileToken);

                // Read back to show what the camera really did, then let RalteRex reconnect to the changed stream.
                _audio = await _client.GetAudioAsync(_camera.StreamUri, token);
                ShowAudio(_audio);
                // Passing the camera its own config is what triggers the reconnect described
                // above.
                _camera.UpdateConfig(_camera.Config);
                // The result compares the read-back state with the request. If the read-back
                // returned null, the comparison fails and the text says the camera still reports
                // audio off.
                ResultText = _audio?.IsOn == turnOn
                    ? (turnOn ? "Camera audio turned on." : "Camera audio turned off.") +
                      " RalteRex is reconnecting - the line under Audio shows what the stream really carries once it is back."
                    : "The camera accepted the request but still reports audio " + (_audio?.IsOn == true ? "on" : "off") + ".";
            });
        }

        [RelayCommand] private void AskReboot() => IsConfirmingReboot = true;
        [RelayCommand] private void CancelReboot() => IsConfirmingReboot = false;

        /// <summary>
        /// After the reboot request, the client is disposed and set to null and IsConnected becomes
        /// false, so the panel has to connect again before any other command has a client.
        /// </summary>
        [RelayCommand]
        private Task ConfirmRebootAsync()
        {
            IsConfirmingReboot = false;
            return RunAsync("Rebooting the camera…", async token =>
            {
                var message = await _client.RebootAsync(token);
                _logger.Info("ONVIF: rebooted camera '{0}' ({1})", _camera.CameraName, message);
                // The camera's reply message is shown only when it is not blank.
                ResultText = "Camera is rebooting" + (string.IsNullOrWhiteSpace(message) ? "." : $": {message.Trim()}") +
                             " RalteRex reconnects by itself once it is back; reopen this panel then.";
                IsConnected = false;
                Imaging?.Dispose();
                Imaging = null;
                _client.Dispose();
                _client = null;
            });
        }

        /// <summary>
        /// The clock is read again afterwards so ClockText and ClockIsOff show the new offset.
        /// </summary>
        [RelayCommand]
        private Task SyncClockAsync() => RunAsync("Setting the camera's clock…", async token =>
        {
            await _client.SyncTimeToPcAsync(token);
            _logger.Info("ONVIF: set clock of camera '{0}' to this PC's time (manual)", _camera.CameraName);
            await LoadClockAsync(token);
            ResultText = "Camera clock set to this PC's time. It is now in manual mode - use NTP to keep it right.";
        });

        [RelayCommand]
        private Task UseNtpAsync() => RunAsync("Switching the camera to NTP…", async token =>
        {
            // A blank server throws before any camera call, and RunAsync shows the message in
            // ErrorText.
            var server = NtpServer.Trim();
            if (server.Length == 0)
                throw new InvalidOperationException("Enter an NTP server.");

            await _client.UseNtpServerAsync(server, token);
            _logger.Info("ONVIF: camera '{0}' set to NTP server {1}", _camera.CameraName, server);
            await LoadClockAsync(token);
            ResultText = $"Camera set to NTP ({server}). It can take a minute or two to correct itself.";
        });

        /// <summary>
        /// First step of an encoder write; it validates and builds the confirmation text but does
        /// not contact the camera.
        /// </summary>
        [RelayCommand]
        private void Apply()
        {
            ErrorText = "";
            ResultText = "";

            // Validate returns null for a valid row or a message, and all messages are shown
            // together, one per line, before anything is written.
            var problems = Encoders
                .Select(e => e.Validate())
                .Where(p => p != null)
                .ToList();
            if (problems.Count > 0)
            {
                ErrorText = string.Join("\n", problems);
                return;
            }

            // Each changed encoder adds a title line plus one indented line per change, so two
            // encoders with one and two changes give five lines.
            var changedLines = new List<string>();
            foreach (var encoder in Encoders)
            {
                var changes = encoder.DescribeChanges();
                if (changes.Count == 0)
                    continue;
                changedLines.Add(encoder.Title + (encoder.IsUsedByThisCamera ? " - the stream RalteRex plays" : ""));
                changedLines.AddRange(changes.Select(c => "    " + c));
            }

            if (changedLines.Count == 0)
            {
                ResultText = "Nothing changed.";
                return;
            }

            ConfirmText = "These settings will be written to the camera now:\n\n" + string.Join("\n", changedLines) +
                          "\n\nThe camera may restart its stream, and recording has a short gap while RalteRex reconnects.";
            IsConfirming = true;
        }

        [RelayCommand]
        private void CancelConfirm() => IsConfirming = false;

        /// <summary>
        /// The changed rows are recomputed from the current editor state. The requested and
        /// previous configurations are taken as snapshots before the first await.
        /// </summary>
        [RelayCommand]
        private Task ConfirmApplyAsync()
        {
            IsConfirming = false;
            var changed = Encoders.Where(e => e.DescribeChanges().Count > 0).ToList();
            var requested = changed.Select(e => e.BuildConfiguration()).ToList();
            var previous = changed.Select(e => e.Original).ToList();
            // Only writes that include the played stream force a reconnect in FinishWriteAsync.
            var touchesOurStream = changed.Any(e => e.IsUsedByThisCamera);

            return RunAsync("Writing settings to the camera…", async token =>
            {
                // Collects the configurations the camera accepted, so a failure part-way can still
                // be undone.
                var written = new List<VideoEncoder2Configuration>();
                try
                {
                    foreach (var configuration in requested)
                    {
                        await _client.SetEncoderAsync(configuration, token);
                        written.Add(configuration);
                    }
                }
                finally
                {
                    // Undo covers the encoders written before any failure.
                    var writtenTokens = written.Select(w => w.token).ToHashSet();
                    // With three requests where the second write throws, only the first was
                    // written, so undo holds just the first encoder's original. The exception then
                    // reaches RunAsync, and FinishWriteAsync is skipped.
                    _undoConfigurations = previous.Where(p => writtenTokens.Contains(p.token)).ToList();
                    CanUndo = _undoConfigurations.Count > 0;
                    foreach (var asked in written)
                        _logger.Info("ONVIF: wrote encoder {0} on camera '{1}'", asked.token, _camera.CameraName);
                }
                // Reached only when every write succeeded.
                await FinishWriteAsync(requested, touchesOurStream, token, "Settings written.");
            });
        }

        /// <summary>
        /// The list is taken before running. If a restore write fails part-way, the list and
        /// CanUndo are left as they were, so undo can be tried again.
        /// </summary>
        [RelayCommand]
        private Task UndoAsync()
        {
            var restore = _undoConfigurations;
            return RunAsync("Restoring the previous settings…", async token =>
            {
                foreach (var original in restore)
                {
                    await _client.SetEncoderAsync(original, token);
                    _logger.Info("ONVIF: restored encoder {0} on camera '{1}'", original.token, _camera.CameraName);
                }
                _undoConfigurations = new List<VideoEncoder2Configuration>();
                CanUndo = false;
                // Always reconnects, because the restored list is not checked against the stream
                // RalteRex plays.
                await FinishWriteAsync(restore, true, token, "Previous settings restored.");
            });
        }

        /// <summary>
        /// Re-reads the encoders, reports what the camera kept of the request, and (if its own stream changed)
        /// makes RalteRex reconnect so the recording follows the new settings.
        /// </summary>
        private async Task FinishWriteAsync(IReadOnlyList<VideoEncoder2Configuration> requested, bool reconnect,
            System.Threading.CancellationToken token, string summary)
        {
            // Second half of every write: after writes or an undo, the encoders are read back
            // before results are reported.
            StatusText = "Reading the settings back…";
            // Reloading refreshes each row's Original to what the camera now stores, and
            // DescribeIgnored compares each request against it.
            await LoadEncodersAsync(token);

            var notStored = new List<string>();
            foreach (var asked in requested)
            {
                // Requests whose encoder is missing after the reload are skipped and reported as
                // nothing.
                var previous = Encoders.FirstOrDefault(e => e.Token == asked.token)?.Original;
                if (previous != null)
                    notStored.AddRange(OnvifEncoderViewModel.DescribeIgnored(asked, previous));
            }

            if (reconnect)
            {
                _camera.UpdateConfig(_camera.Config);
                summary += " RalteRex is reconnecting - the measured values below update as the new stream arrives.";
            }

            // The summary is shown alone unless some requested values were not stored, in which
            // case those are listed below it.
            ResultText = notStored.Count == 0
                ? summary
                : summary + "\n\nThe camera accepted the request but did not store everything:\n" +
                  string.Join("\n", notStored);
        }

        [RelayCommand]
        private void Close() => CloseRequested?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Any earlier timer is stopped first, so repeated connects do not leave several timers
        /// ticking; DispatcherTimer ticks on the UI thread.
        /// </summary>
        private void StartMeasuring()
        {
            _measureTimer?.Stop();
            _measureTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _measureTimer.Tick += (_, _) => RefreshMeasured();
            _measureTimer.Start();
        }

        /// <summary>
        /// The capture may be null, and then the rows get null measurements and a not-playing flag.
        /// </summary>
        private void RefreshMeasured()
        {
            var capture = _camera.LiveCapture;
            var playing = capture != null && capture.State == CaptureStatus.Started;
            foreach (var encoder in Encoders)
                encoder.UpdateMeasured(capture?.MeasuredFps, capture?.EncodedStats, capture?.StreamInfo, playing);

            // Without a usable audio section, the stream line is cleared rather than left stale.
            if (!CanToggleAudio)
            {
                AudioStreamText = "";
            }
            else if (!playing)
            {
                AudioStreamText = "Not playing - can't check the stream.";
            }
            else
            {
                // Read from the player's stream info, independently of what the camera's ONVIF
                // profile claims.
                var track = capture.StreamInfo?.AudioTrack;
                AudioStreamText = track != null
                    ? "The stream RalteRex receives carries audio (" + track + ")."
                    : "The stream RalteRex receives has no audio track.";
            }
        }

        /// <summary>
        /// Runs every camera operation. It catches all exceptions, so the fire-and-forget call in
        /// the constructor and the commands never throw. Cancellation caused by Dispose ends
        /// silently; any other OperationCanceledException, such as a timeout, is shown as an
        /// ordinary error.
        /// </summary>
        private async Task RunAsync(string status, Func<System.Threading.CancellationToken, Task> action)
        {
            IsBusy = true;
            // The previous error is cleared so it does not linger over a new attempt.
            ErrorText = "";
            StatusText = status;
            try
            {
                await action(_cts.Token);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "ONVIF operation failed for camera '{0}'", _camera.CameraName);
                ErrorText = DescribeError(ex);
            }
            finally
            {
                // Runs after success, failure or cancellation, so the busy flag and status line
                // are always reset.
                IsBusy = false;
                StatusText = "";
            }
        }

        /// <summary>
        /// A message containing "NotAuthorized" in any letter case gets a hint about credentials in
        /// front; every other message passes through unchanged.
        /// </summary>
        private static string DescribeError(Exception ex)
        {
            var message = ex.Message;
            return message.Contains("NotAuthorized", StringComparison.OrdinalIgnoreCase)
                ? "The camera refused the username/password. " + message
                : message;
        }

        /// <summary>
        /// Cancel runs before the source is disposed so awaiting operations observe cancellation;
        /// the client is released last.
        /// </summary>
        public void Dispose()
        {
            Imaging?.Dispose();
            _measureTimer?.Stop();
            _cts.Cancel();
            _cts.Dispose();
            _client?.Dispose();
        }

        /// <summary>
        /// CanEdit is computed, so each of its three inputs raises a change notification for it.
        /// </summary>
        partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanEdit));
        partial void OnIsConnectedChanged(bool value) => OnPropertyChanged(nameof(CanEdit));
        partial void OnIsConfirmingChanged(bool value) => OnPropertyChanged(nameof(CanEdit));

        public bool CanEdit => IsConnected && !IsBusy && !IsConfirming;
    }
}
