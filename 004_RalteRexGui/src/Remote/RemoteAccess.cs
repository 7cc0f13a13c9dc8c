/*
 * View model for the remote-access settings window. It turns the controller's service state into a
 * status line and two lists, paired devices and live sessions, and it runs the phone pairing flow.
 * Service events are posted to the UI thread, where Refresh rebuilds the status line and both
 * lists from scratch. Pairing moves through stages: AddPhone shows a QR code for an offer,
 * OnPairingRequested replaces it with a code to compare, and ConfirmPairing or CancelPairing ends
 * it. One DispatcherTimer is shared by the stages and replaced at each step, so only the newest
 * deadline can cancel.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Mvvm;
using RalteRex.Remote;
using RalteRex.Remote.Crypto;
using RalteRex.Remote.Push;
using RalteRex.Remote.Sessions;
using NLog;
using QRCoder;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalteRex.Gui.Remote;

// ============================================================ Settings window

internal partial class RemoteAccessSettingsViewModel : ViewModelBase
{
    private readonly RemoteAccessController _controller;

    public RemoteAccessSettingsViewModel(RemoteAccessController controller)
    {
        _controller = controller;
        // Handlers are posted to the dispatcher rather than run inline, so the bound collections
        // and properties are only changed on the UI thread.
        Service.StateChanged += () => Dispatcher.UIThread.Post(Refresh);
        Service.SessionsChanged += () => Dispatcher.UIThread.Post(Refresh);
        Service.Devices.Changed += () => Dispatcher.UIThread.Post(Refresh);
        Service.PairingRequested += r => Dispatcher.UIThread.Post(() => OnPairingRequested(r));
        Service.Paired += _ => Dispatcher.UIThread.Post(() => { PairingMessage = "Paired."; Refresh(); });
        Refresh();
    }

    private RemoteAccessService Service => _controller.Service;

    public ObservableCollection<PairedDeviceItem> Devices { get; } = new();
    public ObservableCollection<SessionItem> Sessions { get; } = new();

    public bool IsEnabled
    {
        get => _controller.IsEnabled;
        set
        {
            // The setter starts SetEnabledAsync without awaiting it. The getter always reads the
            // controller, so the switch shows the real state once IsEnabled change notification is
            // raised.
            if (value == _controller.IsEnabled) return;
            _ = SetEnabledAsync(value);
        }
    }

    async Task SetEnabledAsync(bool value)
    {
        // Turning remote access off first ends any pairing in progress, so no QR code or pending
        // request outlives the switch.
        if (!value) CancelPairing();
        try { await _controller.SetEnabled(value); }
        catch (ArgumentException e)
        {
            // The setting could not be enabled: say so, and put the switch back where it was. It must never be left showing a state that is not the truth.
            NLog.LogManager.GetCurrentClassLogger().Warn("[Remote] Remote access could not start: {0}", e.Message);
            OnPropertyChanged(nameof(IsEnabled));
            Refresh();
            // This is set after Refresh because Refresh overwrites StatusText with the service
            // state.
            StatusText = e.Message;
            return;
        }
        OnPropertyChanged(nameof(IsEnabled));
        Refresh();
    }

    [ObservableProperty] public partial string StatusText { get; set; } = "";

    void Refresh()
    {
        // For example, if the service is Connected with 3 sessions, the status reads "Ready. 3
        // phones connected."
        StatusText = Service.State switch
        {
            MeetingPointState.Off => "Off. Phones cannot connect.",
            MeetingPointState.Connecting => "Connecting to the meeting point…",
            MeetingPointState.Connected => Service.Sessions.Count switch { 0 => "Ready. Paired phones can connect.", 1 => "Ready. 1 phone connected.", _ => $"Ready. {Service.Sessions.Count} phones connected." },
            MeetingPointState.Failed => $"Cannot reach the meeting point ({Service.LastError}). Retrying…",
            _ => ""
        };

        // Both lists are cleared and rebuilt on every refresh, with the oldest pairing first. Each
        // row's command captures its own device or session id.
        Devices.Clear();
        foreach (var d in Service.Devices.All.OrderBy(d => d.PairedAt))
        {
            // The detail is built from the pairing date and the last connection, or "never
            // connected", and adds ", notifications on" when the device has push set up.
            Devices.Add(new PairedDeviceItem(d.Name, $"Paired {d.PairedAt:d}{(d.LastSeen is { } seen ? $", last connected {seen:g}" : ", never connected")}{(d.Push is not null ? ", notifications on" : "")}",
                new RelayCommand(() => Service.Revoke(d.Id))));
        }

        Sessions.Clear();
        foreach (var s in Service.Sessions)
        {
            Sessions.Add(new SessionItem(s.DeviceName, $"Since {s.Since:t}, {(s.Connected ? "direct connection" : "connecting…")}",
                new AsyncRelayCommand(() => Service.Disconnect(s.Id))));
        }

        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(HasSessions));
    }

    // ---- pairing ----

    [ObservableProperty] public partial bool IsPairing { get; set; }
    [ObservableProperty] public partial Bitmap? QrImage { get; set; }
    [ObservableProperty] public partial bool IsConfirming { get; set; }
    [ObservableProperty] public partial string ConfirmText { get; set; } = "";
    [ObservableProperty] public partial string ConfirmCode { get; set; } = "";
    [ObservableProperty] public partial string PairingMessage { get; set; } = "";

    DispatcherTimer? _pairingTimer;

    [RelayCommand]
    void AddPhone()
    {
        // Pairing can only start while remote access is enabled.
        if (!IsEnabled) return;
        var offer = Service.StartPairing();

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(offer.Link, QRCodeGenerator.ECCLevel.M);
        var png = new PngByteQRCode(data).GetGraphic(6);
        // The offer link is encoded at medium error correction, drawn at 6 pixels per module as
        // PNG bytes, and loaded into the bitmap.
        QrImage = new Bitmap(new MemoryStream(png));

        IsPairing = true;
        IsConfirming = false;
        PairingMessage = "Scan this code with the phone's camera. It works once, for 5 minutes.";

        _pairingTimer?.Stop();
        // The timer fires when the offer expires. The tick ignores the expiry once a request is
        // being confirmed, because that stage has its own deadline.
        _pairingTimer = new DispatcherTimer { Interval = offer.ExpiresAt - DateTime.Now };
        _pairingTimer.Tick += (_, _) => { if (!IsConfirming) CancelPairing(); };
        _pairingTimer.Start();
    }

    [RelayCommand]
    void CancelPairing()
    {
        Service.CancelPairing();
        // A pending request is rejected before the reference is dropped, so cancelling declines it
        // instead of leaving it unanswered.
        _request?.Reject();
        _request = null;
        _pairingTimer?.Stop();
        IsPairing = false;
        IsConfirming = false;
        QrImage = null;
        PairingMessage = "";
    }

    PairingRequest? _request;

    void OnPairingRequested(PairingRequest request)
    {
        _request = request;
        QrImage = null;
        IsConfirming = true;
        ConfirmText = $"\"{request.DeviceName}\" wants to pair. Press Pair only if YOUR phone shows this same code:";
        ConfirmCode = request.Code;
        PairingMessage = "";

        // A request nobody answers by its deadline is declined, so that a forgotten window cannot pair a stranger later.
        _pairingTimer?.Stop();
        _pairingTimer = new DispatcherTimer { Interval = request.Deadline - DateTime.Now };
        _pairingTimer.Tick += (_, _) => CancelPairing();
        _pairingTimer.Start();
    }

    [RelayCommand]
    void ConfirmPairing()
    {
        // Accepting clears the request and stops the deadline timer. The "Paired." message comes
        // later, from the service's Paired event.
        _request?.Accept();
        _request = null;
        _pairingTimer?.Stop();
        IsPairing = false;
        IsConfirming = false;
    }

    [RelayCommand]
    void RejectPairing() => CancelPairing();

    // ---- notifications ----

    [ObservableProperty] public partial string NotificationText { get; set; } = "";
    public bool HasDevices => Devices.Count > 0;

    [RelayCommand]
    private async Task SendTestNotification()
    {
        // With no push-enabled device there is nothing to send, so the user is told how to turn
        // notifications on.
        if (Service.PushDeviceCount == 0)
        {
            NotificationText = "No phone has notifications on. On the phone: ⋯ → Notifications.";
            return;
        }
        NotificationText = "Sending…";
        var results = await Service.NotifyAsync("RalteRex", $"Test notification from {Environment.MachineName}", "test",
            TimeSpan.FromMinutes(5));
        // Each result gives one line, with the device label from Item1 and the outcome from Item2.
        // Two phones therefore give two lines.
        NotificationText = string.Join("\n", results.Select(r => r.Item2.Outcome switch
        {
            PushOutcome.Delivered => $"{r.Item1}: sent",
            PushOutcome.PhoneDisabled => $"{r.Item1}: notifications were turned off on the phone",
            _ => $"{r.Item1}: failed ({r.Item2.Detail})"
        }));
    }

    public bool HasSessions => Sessions.Count > 0;
}

/// <summary>
/// Row records for the two lists. Each one carries the command its row button invokes.
/// </summary>
internal sealed record PairedDeviceItem(string Name, string Detail, IRelayCommand RevokeCommand);
internal sealed record SessionItem(string Name, string Detail, IAsyncRelayCommand DisconnectCommand);
