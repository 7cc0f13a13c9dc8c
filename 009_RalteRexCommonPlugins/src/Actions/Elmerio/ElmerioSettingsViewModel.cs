/*
 * Lets the user edit a stored account and watch a connection service's status. The constructor
 * copies the saved server, email and password into bindable properties. Connect saves them back,
 * trimming all but the password, and then asks the service to start. Status is read once on
 * initialize and refreshed whenever the service raises Changed.
 */
using System;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Mvvm;

namespace RalteRex.CommonPlugins.Actions.Elmerio;

internal partial class ElmerioSettingsViewModel : ViewModelBase
{
    private readonly ElmerioSettingsStore _settings;
    private readonly ElmerioConnectionService _connection;

    [ObservableProperty]
    private string _server;

    [ObservableProperty]
    private string _email;

    [ObservableProperty]
    private string _password;

    [ObservableProperty]
    private string _status = string.Empty;

    public ElmerioSettingsViewModel(ElmerioSettingsStore settings, ElmerioConnectionService connection)
    {
        _settings = settings;
        _connection = connection;
        ElmerioAccount account = settings.Value;
        Server = account.Server;
        Email = account.Email;
        Password = account.Password;
    }

    protected override void OnInitialize() =>
        Status = _connection.StatusMessage;

    protected override void SubscribeToEvents() => _connection.Changed += OnConnectionChanged;

    protected override void UnsubscribeFromEvents() => _connection.Changed -= OnConnectionChanged;

    /// <summary>
    /// Posting to the UI dispatcher keeps the bound Status updated on the UI thread, whichever
    /// thread raises Changed.
    /// </summary>
    private void OnConnectionChanged(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(() => Status = _connection.StatusMessage);

    [RelayCommand]
    private void Connect()
    {
        _settings.Save(new ElmerioAccount
        {
            Server = Server.Trim(),
            Email = Email.Trim(),
            Password = Password
        });
        _connection.EnsureStarted();
    }
}
